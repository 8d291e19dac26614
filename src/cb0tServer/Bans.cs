/*
 * Keeps the ban list in memory and checks each joiner against it. It rewrites data/bans.xml from
 * the whole list after each add, removal or clear. A ban hits a user whose name is equal to the
 * banned name, or whose physical address or client guid is equal to the banned one. Changing only
 * the name, or only the address, is therefore not enough to get past a ban. RemoveBan takes a list
 * index, in the order GetBans returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using sb0t_winGUI;

namespace cb0tServer
{
    /// <summary>
    /// Banned users (name, address and guid), kept in data/bans.xml. A joiner matching any of the
    /// three is banned.
    /// </summary>
    internal static class Bans
    {
        static Mutex mutex = new Mutex();
        static List<BanItem> banned_users = new List<BanItem>();

        public static void AddBan(UserObject userobj)
        {
            // There is no duplicate check: banning the same user twice adds two entries, and each
            // must be removed separately.
            banned_users.Add(new BanItem(userobj));
            SaveBans();
        }

        public static bool IsBanned(UserObject userobj)
        {
            foreach (BanItem item in banned_users)
                if (userobj.name == item.name || item.Matches(userobj))
                    return true;

            return false;
        }

        // id is the index shown by GetBans; returns the unbanned name, or null for a bad id
        public static string RemoveBan(int id)
        {
            if (id < 0 || id >= banned_users.Count)
                return null;

            // Read the name before RemoveAt, because the entries after it shift down by one index.
            string name = banned_users[id].name;
            banned_users.RemoveAt(id);
            SaveBans();
            return name;
        }

        public static BanItem[] GetBans()
        {
            return banned_users.ToArray();
        }

        public static void ClearBans()
        {
            banned_users.Clear();
            // Saving an empty list still rewrites the file, so the cleared state survives a
            // restart.
            SaveBans();
        }

        public static void LoadBans()
        {
            banned_users.Clear();

            if (!File.Exists(RunOnceFileUpdater.sbotpath + "data/bans.xml"))
                return;

            // A malformed entry stops the load there; the bans read before it stay in the list.
            try
            {
                FileStream fs = new FileStream(RunOnceFileUpdater.sbotpath + "data/bans.xml", FileMode.Open);
                XmlReader reader = XmlReader.Create(new StreamReader(fs));
                reader.MoveToContent();
                reader.ReadSubtree().ReadToFollowing("bans");

                // Each ban holds a base64 name, address bytes and guid bytes, in that order; text
                // is not stored, and time becomes the moment of loading.
                while (reader.ReadToFollowing("ban"))
                {
                    BanItem item = new BanItem();
                    reader.ReadSubtree().ReadToFollowing("name");
                    item.name = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    reader.ReadToFollowing("ip");
                    item.ip = new IPAddress(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    reader.ReadToFollowing("guid");
                    item.guid = new Guid(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    banned_users.Add(item);
                }

                reader.Close();
                fs.Close();
            }
            catch { }
        }

        static void SaveBans()
        {
            // Serializes writes to the file; the release comes after the empty catch, so it runs
            // even when writing fails.
            mutex.WaitOne();

            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                XmlWriter writer = XmlWriter.Create(RunOnceFileUpdater.sbotpath + "data/bans.xml", settings);
                writer.WriteStartDocument();
                writer.WriteStartElement("bans");

                foreach (BanItem item in banned_users)
                {
                    writer.WriteStartElement("ban");
                    writer.WriteElementString("name", Convert.ToBase64String(Encoding.UTF8.GetBytes(item.name)));
                    writer.WriteElementString("ip", Convert.ToBase64String(item.ip.GetAddressBytes()));
                    writer.WriteElementString("guid", Convert.ToBase64String(item.guid.ToByteArray()));
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
            catch { }

            mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// A user remembered by a ban, muzzle, kiddy, lower, idle or personal message list.
    /// </summary>
    class BanItem
    {
        public string name;
        public string text;
        public IPAddress ip;
        public Guid guid;
        /// <summary>
        /// Set when the item is created, including when it is rebuilt from the file.
        /// </summary>
        public DateTime time = DateTime.Now;

        public BanItem() { }

        public BanItem(UserObject userobj)
        {
            name = userobj.name;
            ip = userobj.physical_ip;
            guid = userobj.guid;
        }

        // the same person: same address or same client guid
        public bool Matches(UserObject userobj)
        {
            // The name plays no part here; Bans.IsBanned adds the name check on its own.
            return userobj.physical_ip.Equals(ip) || userobj.guid.Equals(guid);
        }
    }
}
