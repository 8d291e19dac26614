/*
 * Keeps auto-login entries in a list in memory. The list is loaded from XML, checked on join
 * through IsAdmin, and written back in full after each AddLogin or RemoveLogin. An entry matches
 * only when the name is equal and either the physical address or the client guid is equal too.
 * This means a known name coming from a new address still matches by guid. RemoveLogin takes a
 * list index, in the order GetLogins returns.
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
    /// Users who become admin on join, kept in data/autologins.xml. An entry applies when the name
    /// matches and the address or the guid does.
    /// </summary>
    internal static class AutoLogin
    {
        static Mutex mutex = new Mutex();
        static List<AutoLoginItem> logins = new List<AutoLoginItem>();

        // the level of the user's entry, or -1 when there is none or the admin system is off
        public static int IsAdmin(UserObject userobj)
        {
            // With the admin system off, nobody gets a level, even users who have an entry.
            if (!Settings.admins) return -1;

            AutoLoginItem item = Find(userobj);
            return item == null ? -1 : item.level;
        }

        public static void AddLogin(UserObject userobj, byte level)
        {
            AutoLoginItem item = Find(userobj);

            if (item == null)
            {
                item = new AutoLoginItem();
                logins.Add(item);
            }

            item.name = userobj.name;
            item.ip = userobj.physical_ip;
            item.guid = userobj.guid;
            item.level = level;
            SaveAutoLogins();
        }

        // id is the index shown by GetLogins; returns the removed name, or null for a bad id
        public static string RemoveLogin(int id)
        {
            if (id < 0 || id >= logins.Count)
                return null;

            // Read the name before RemoveAt, because later entries shift down by one: after index
            // 2 is removed, the old index 3 becomes 2.
            string name = logins[id].name;
            logins.RemoveAt(id);
            SaveAutoLogins();
            return name;
        }

        public static AutoLoginItem[] GetLogins()
        {
            return logins.ToArray();
        }

        static AutoLoginItem Find(UserObject userobj)
        {
            // The name must be exactly equal, case included; then either the address or the guid
            // must match, so a user with an entry's name and guid but a new address still matches.
            return logins.Find(x => x.name == userobj.name && (userobj.physical_ip.Equals(x.ip) || userobj.guid.Equals(x.guid)));
        }

        public static void LoadAutoLogins()
        {
            logins.Clear();

            if (!File.Exists(RunOnceFileUpdater.sbotpath + "data/autologins.xml"))
                return;

            // Any failure stops the load where it happened and keeps the entries already added.
            try
            {
                FileStream fs = new FileStream(RunOnceFileUpdater.sbotpath + "data/autologins.xml", FileMode.Open);
                // Read in sequence: each autologin holds a base64 UTF-8 name, base64 address
                // bytes, base64 guid bytes and a decimal level, in that order.
                XmlReader reader = XmlReader.Create(new StreamReader(fs));
                reader.MoveToContent();
                reader.ReadSubtree().ReadToFollowing("autologins");

                while (reader.ReadToFollowing("autologin"))
                {
                    AutoLoginItem item = new AutoLoginItem();
                    reader.ReadSubtree().ReadToFollowing("name");
                    item.name = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    reader.ReadToFollowing("ip");
                    item.ip = new IPAddress(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    reader.ReadToFollowing("guid");
                    item.guid = new Guid(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    reader.ReadToFollowing("level");
                    item.level = byte.Parse(reader.ReadElementContentAsString());
                    logins.Add(item);
                }

                reader.Close();
                fs.Close();
            }
            catch { }
        }

        static void SaveAutoLogins()
        {
            // The mutex keeps two saves from writing the file at once; it is released after the
            // empty catch, so it is released even when writing fails.
            mutex.WaitOne();

            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                // Each save rewrites the file from the whole list.
                XmlWriter writer = XmlWriter.Create(RunOnceFileUpdater.sbotpath + "data/autologins.xml", settings);
                writer.WriteStartDocument();
                writer.WriteStartElement("autologins");

                foreach (AutoLoginItem item in logins)
                {
                    writer.WriteStartElement("autologin");
                    writer.WriteElementString("name", Convert.ToBase64String(Encoding.UTF8.GetBytes(item.name)));
                    writer.WriteElementString("ip", Convert.ToBase64String(item.ip.GetAddressBytes()));
                    writer.WriteElementString("guid", Convert.ToBase64String(item.guid.ToByteArray()));
                    writer.WriteElementString("level", item.level.ToString());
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

    class AutoLoginItem
    {
        public string name;
        public IPAddress ip;
        public Guid guid;
        public byte level;
    }
}
