/*
 * Holds IP range bans as text prefixes, matches users against them by string prefix, and persists
 * the list to data/rangebans.xml. Wildcards are stripped when a ban is added, so "192.168.*" is
 * stored as "192.168." and matches any address whose text starts with it. Bans are removed by list
 * index, so the indexes of later bans shift down after each removal. Only SaveBans takes the
 * mutex; the list itself is read and changed without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Threading;
using ZLib;
using Ares;
using Ares.CommonObjects;
using Ares.ConnectionLib;
using Ares.LinkLib;
using Ares.ChatRoom;
using sb0t_winGUI;

namespace cb0tServer
{
    class RangeBans
    {
        private static Mutex mutex = new Mutex();

        private static List<string> banned_items = new List<string>();

        public static void AddBan(string ip)
        {
            // Every "*" is removed, wherever it appears. For example, "10.*.5" becomes "10..5".
            ip = ip.Replace("*", "");

            // An exact duplicate is ignored, and the file is not rewritten.
            foreach (string s in banned_items)
            {
                if (ip == s)
                {
                    return;
                }
            }

            banned_items.Add(ip);

            SaveBans();
        }

        public static string RemoveBan(ushort id)
        {
            // The id is a ushort, so it cannot be negative and only the upper bound needs
            // checking. The removed text is returned so the caller can report it, or null if the
            // id is out of range.
            if (id < banned_items.Count)
            {
                string ip = banned_items[id];

                banned_items.RemoveAt(id);
                
                SaveBans();

                return ip;
            }

            return null;
        }

        public static string[] GetBans()
        {
            // Returns null rather than an empty array when there are no bans.
            if (banned_items.Count > 0)
            {
                return banned_items.ToArray();
            }

            return null;
        }

        public static bool IsBanned(UserObject userobj)
        {
            foreach (string s in banned_items)
            {
                if (userobj.physical_ip.ToString().StartsWith(s))
                {
                    return true;
                }
            }

            return false;
        }

        public static void ClearBans()
        {
            banned_items.Clear();
            // The saved file is then an empty rangebans element.
            SaveBans();
        }

        public static void LoadBans()
        {
            banned_items.Clear();

            if (!File.Exists(RunOnceFileUpdater.sbotpath + "data/rangebans.xml"))
            {
                return;
            }

            FileStream fs = null;

            try
            {
                fs = new FileStream(RunOnceFileUpdater.sbotpath + "data/rangebans.xml", FileMode.Open);
                XmlReader reader = XmlReader.Create(new StreamReader(fs));

                reader.MoveToContent();

                reader.ReadSubtree().ReadToFollowing("rangebans");

                while (reader.ReadToFollowing("rangeban"))
                {
                    reader.ReadSubtree().ReadToFollowing("ip");
                    // Each ip element holds base64 of the ban's UTF-8 text, which reverses what
                    // SaveBans writes.
                    banned_items.Add(Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString())));
                }

                reader.Close();
                fs.Flush();
                fs.Close();
            }
            catch
            {
                if (fs != null) fs.Close();
            }
        }

        private static void SaveBans()
        {
            // The mutex serializes file writes. It is released after the catch, so a failed write
            // does not leave it held.
            mutex.WaitOne();

            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                XmlWriter writer = XmlWriter.Create(RunOnceFileUpdater.sbotpath + "data/rangebans.xml", settings);

                writer.WriteStartDocument();
                writer.WriteStartElement("rangebans");

                foreach (string s in banned_items)
                {
                    writer.WriteStartElement("rangeban");

                    writer.WriteElementString("ip", Convert.ToBase64String(Encoding.UTF8.GetBytes(s)));

                    writer.WriteEndElement();
                }

                writer.WriteEndElement(); // rangebans
                writer.WriteEndDocument();

                writer.Flush();
                writer.Close();
            }
            catch { }

            mutex.ReleaseMutex();
        }
    }
}
