/*
 * Holds the guids of clients that passed the captcha in a public list that other code can read and
 * add to directly. LoadGuids fills the list from XML, and SaveGuids writes it back in full.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using sb0t_winGUI;

namespace cb0tServer
{
    /// <summary>
    /// Guids of clients that passed the captcha, kept in data/captcha.xml (saved every 30 minutes
    /// by Work()).
    /// </summary>
    internal static class Captcha
    {
        static Mutex mutex = new Mutex();
        public static List<Guid> guids = new List<Guid>();

        public static void LoadGuids()
        {
            guids.Clear();

            if (!File.Exists(RunOnceFileUpdater.sbotpath + "data/captcha.xml"))
                return;

            try
            {
                FileStream fs = new FileStream(RunOnceFileUpdater.sbotpath + "data/captcha.xml", FileMode.Open);
                XmlReader reader = XmlReader.Create(new StreamReader(fs));
                reader.MoveToContent();
                reader.ReadSubtree().ReadToFollowing("captcha");

                // Each guid element holds the 16 guid bytes in base64; a bad element ends the load
                // and keeps the guids read so far.
                while (reader.ReadToFollowing("guid"))
                    guids.Add(new Guid(Convert.FromBase64String(reader.ReadElementContentAsString())));

                reader.Close();
                fs.Close();
            }
            catch { }
        }

        public static void SaveGuids()
        {
            // Keeps two saves from writing the file at the same time; it is released after the
            // empty catch, so a failed write still frees it.
            mutex.WaitOne();

            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                XmlWriter writer = XmlWriter.Create(RunOnceFileUpdater.sbotpath + "data/captcha.xml", settings);
                writer.WriteStartDocument();
                writer.WriteStartElement("captcha");

                // Written in list order, one element per guid, with duplicates included.
                foreach (Guid guid in guids)
                    writer.WriteElementString("guid", Convert.ToBase64String(guid.ToByteArray()));

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
            catch { }

            mutex.ReleaseMutex();
        }
    }
}
