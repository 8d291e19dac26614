/*
 * Keeps an ordered list of address and message pairs in memory and mirrors it to data/dynurls.xml.
 * Add and Remove change the list and then rewrite the whole file through Save, so the file always
 * follows the latest change. Load rebuilds the list from the file and is meant to run before the
 * list is used. Both text fields are stored as Base64 of their UTF-8 bytes, and GetUrls hands out
 * a copy of the list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Threading;
using sb0t_winGUI;

namespace cb0tServer
{
    /// <summary>
    /// The dynamic URLs that OnDynamicTimer shows in turn, persisted to data/dynurls.xml.
    /// </summary>
    class DynamicUrls
    {
        /// <summary>
        /// Only Save takes this mutex, so it serializes file writes; Add, Remove and Load touch the
        /// list without it.
        /// </summary>
        static Mutex mutex = new Mutex();
        static List<DynamicUrlItem> urls = new List<DynamicUrlItem>();

        /// <summary>
        /// Appends at the end, so the new item gets the highest index that Remove accepts, then
        /// rewrites the file.
        /// </summary>
        public static void Add(string address, string message)
        {
            DynamicUrlItem item = new DynamicUrlItem();
            item.address = address;
            item.message = message;
            urls.Add(item);
            Save();
        }

        // id is the index shown by #listdurls
        public static bool Remove(int id)
        {
            // Out-of-range ids, negatives included, change nothing and return false; a valid id
            // shifts every later item down by one, e.g. removing 1 from items 0, 1, 2 makes the
            // old 2 become 1.
            if (id < 0 || id >= urls.Count)
                return false;
            urls.RemoveAt(id);
            Save();
            return true;
        }

        public static DynamicUrlItem[] GetUrls()
        {
            // A copy, so callers can loop over it while the list changes.
            return urls.ToArray();
        }

        public static void Load()
        {
            // Cleared first, so a missing file yields an empty list and reloading never duplicates
            // items.
            urls.Clear();
            if (!File.Exists(RunOnceFileUpdater.sbotpath + "data/dynurls.xml"))
                return;

            try
            {
                FileStream fs = new FileStream(RunOnceFileUpdater.sbotpath + "data/dynurls.xml", FileMode.Open);
                XmlReader reader = XmlReader.Create(new StreamReader(fs));
                reader.MoveToContent();
                reader.ReadSubtree().ReadToFollowing("dynurls");

                // Inside each url the address must come before the message; a malformed element or
                // bad Base64 throws, and the catch keeps the items already added.
                while (reader.ReadToFollowing("url"))
                {
                    DynamicUrlItem item = new DynamicUrlItem();
                    reader.ReadSubtree().ReadToFollowing("address");
                    item.address = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    reader.ReadToFollowing("message");
                    item.message = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    urls.Add(item);
                }

                reader.Close();
                fs.Close();
            }
            catch { }
        }

        static void Save()
        {
            mutex.WaitOne();
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                XmlWriter writer = XmlWriter.Create(RunOnceFileUpdater.sbotpath + "data/dynurls.xml", settings);
                writer.WriteStartDocument();
                writer.WriteStartElement("dynurls");

                foreach (DynamicUrlItem item in urls)
                {
                    writer.WriteStartElement("url");
                    // Base64 of UTF-8 lets any text, markup characters and line breaks included,
                    // round-trip through the XML; Load reverses it.
                    writer.WriteElementString("address", Convert.ToBase64String(Encoding.UTF8.GetBytes(item.address)));
                    writer.WriteElementString("message", Convert.ToBase64String(Encoding.UTF8.GetBytes(item.message)));
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
            catch { }
            // Released after the catch, so a failed write still frees the mutex.
            mutex.ReleaseMutex();
        }
    }

    class DynamicUrlItem
    {
        public string address;
        public string message;
    }
}
