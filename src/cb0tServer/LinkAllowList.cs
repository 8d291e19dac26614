/*
 * Keeps an in-memory list of rooms allowed to link and mirrors every change to data/linkallow.xml.
 * Each entry holds only a name, the first byte of the room's external IP and its port, and
 * CanAcceptLink requires all three to match. AddItem and RemoveItem rewrite the whole file from
 * memory through Save, so Load has to run first or stored entries are overwritten. On disk, each
 * entry is one base64 blob laid out as the IP byte, two port bytes from BitConverter, then the
 * UTF-8 name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using Ares.CommonObjects;
using sb0t_winGUI;

namespace cb0tServer
{
    class LinkAllowList
    {
        /// <summary>
        /// This is a shared static list, and this class takes no lock around reads or changes to
        /// it.
        /// </summary>
        private static List<LinkAllowListObject> items = new List<LinkAllowListObject>();

        /// <summary>
        /// Attempts to store a db list item.
        /// </summary>
        public static bool AddItem(ChannelListItem c)
        {
            // if exists, update the old
            foreach (LinkAllowListObject lobj in items)
            {
                // Names are matched by exact, case-sensitive equality. A match updates that entry
                // in place, which keeps names unique within the list.
                if (lobj.name == c.name)
                {
                    lobj.ip_first_byte = c.externalIp.GetAddressBytes()[0];
                    lobj.port = c.port;
                    Save();
                    return false; // false indicates it was an update, not an addition
                }
            }

            LinkAllowListObject newobj = new LinkAllowListObject();
            newobj.name = c.name;
            newobj.ip_first_byte = c.externalIp.GetAddressBytes()[0];
            newobj.port = c.port;

            items.Add(newobj);
            Save();

            return true;
        }

        public static bool RemoveItem(string name)
        {
            // Only the first entry with the name is removed. Because AddItem keeps names unique,
            // there is at most one.
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].name == name)
                {
                    items.RemoveAt(i);
                    Save();
                    return true;
                }
            }

            return false;
        }

        public static string[] GetList()
        {
            // Returns null rather than an empty array when the list is empty, so callers must
            // check for null.
            if (items.Count == 0)
            {
                return null;
            }

            List<string> nl = new List<string>();

            foreach (LinkAllowListObject lobj in items)
            {
                nl.Add(lobj.name);
            }

            return nl.ToArray();
        }

        public static bool CanAcceptLink(ChannelListItem c)
        {
            foreach (LinkAllowListObject lobj in items)
            {
                if (lobj.name == c.name && lobj.ip_first_byte == c.externalIp.GetAddressBytes()[0] && lobj.port == c.port)
                {
                    return true;
                }
            }

            return false;
        }

        public static void Load()
        {
            items.Clear();

            if (!File.Exists(RunOnceFileUpdater.sbotpath + "data/linkallow.xml"))
            {
                return;
            }

            FileStream fs = null;

            try
            {
                fs = new FileStream(RunOnceFileUpdater.sbotpath + "data/linkallow.xml", FileMode.Open);
                XmlReader reader = XmlReader.Create(new StreamReader(fs));

                reader.MoveToContent();

                // Moves past the linkallows root, so the loop below walks only its item children.
                reader.ReadSubtree().ReadToFollowing("linkallows");

                while (reader.ReadToFollowing("item"))
                {
                    reader.ReadSubtree().ReadToFollowing("data");

                    LinkAllowListObject lobj = new LinkAllowListObject();

                    // The blob is decoded in the same order Save writes it. For example, the bytes
                    // 0A 88 13 followed by the name give ip_first_byte 10 and, on a little-endian
                    // machine, port 0x1388 = 5000. All bytes after the first three form the name.
                    List<byte> bin = new List<byte>(Convert.FromBase64String(reader.ReadElementContentAsString()));

                    lobj.ip_first_byte = bin[0];
                    bin.RemoveAt(0);

                    lobj.port = BitConverter.ToUInt16(bin.ToArray(), 0);
                    bin.RemoveRange(0, 2);

                    lobj.name = Encoding.UTF8.GetString(bin.ToArray());

                    items.Add(lobj);
                }

                reader.Close();
                fs.Flush();
                fs.Close();
            }
            catch
            {
                // A malformed item stops the load: items parsed before it stay in the list, later
                // ones are dropped, and the stream is closed.
                if (fs != null) fs.Close();
            }
        }

        public static void Save()
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                // Creating the writer from a path replaces the whole file, so the file always
                // reflects only the current list.
                XmlWriter writer = XmlWriter.Create(RunOnceFileUpdater.sbotpath + "data/linkallow.xml", settings);

                writer.WriteStartDocument();
                writer.WriteStartElement("linkallows");

                List<byte> bin;

                foreach (LinkAllowListObject lobj in items)
                {
                    bin = new List<byte>();

                    bin.Add(lobj.ip_first_byte);
                    bin.AddRange(BitConverter.GetBytes(lobj.port));
                    bin.AddRange(Encoding.UTF8.GetBytes(lobj.name));

                    writer.WriteStartElement("item");

                    // save itemdata
                    writer.WriteElementString("data", Convert.ToBase64String(bin.ToArray()));

                    writer.WriteEndElement(); // item
                }

                writer.WriteEndElement(); // linkallows
                writer.WriteEndDocument();

                writer.Flush();
                writer.Close();
            }
            catch { }
        }	
    }

    class LinkAllowListObject
    {
        public byte ip_first_byte;
        public ushort port;
        public string name;
    }
}
