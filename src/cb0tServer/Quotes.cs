/*
 * Holds quotes in memory, picks random ones, searches them and saves them as Base64 UTF-8 XML.
 * Load reads through Helpers.DataFile, so the shipped copy is used until the data folder has its
 * own quotes.xml. The first Add makes Save write that data folder copy, which later loads then
 * prefer.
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
    /// Quotes from data/quotes.xml (the shipped copy until one is added).
    /// </summary>
    internal static class Quotes
    {
        static Mutex mutex = new Mutex();
        static List<string> quotes = new List<string>();
        static Random rnd = new Random();

        public static void Add(string text)
        {
            quotes.Add(text);
            Save();
        }

        // null when there are no quotes
        public static string RandomQuote()
        {
            if (quotes.Count == 0)
                return null;

            // Next(n) returns 0 to n-1, so the index is always valid; the count check above keeps
            // an empty list from being indexed.
            return quotes[rnd.Next(quotes.Count)];
        }

        public static string[] Search(string text)
        {
            // Case-insensitive by upper-casing both sides; an empty search text matches every
            // quote.
            return quotes.FindAll(x => x.ToUpper().Contains(text.ToUpper())).ToArray();
        }

        public static void Load()
        {
            // Cleared first; a missing file throws inside the try and leaves the list empty.
            quotes.Clear();

            try
            {
                FileStream fs = new FileStream(Helpers.DataFile("quotes.xml"), FileMode.Open, FileAccess.Read);
                XmlReader reader = XmlReader.Create(new StreamReader(fs));
                reader.MoveToContent();
                reader.ReadSubtree().ReadToFollowing("quotes");

                // Each quote element is decoded in turn; a bad element ends loading, and the
                // quotes already read are kept.
                while (reader.ReadToFollowing("quote"))
                    quotes.Add(Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString())));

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
                XmlWriter writer = XmlWriter.Create(RunOnceFileUpdater.sbotpath + "data/quotes.xml", settings);
                writer.WriteStartDocument();
                writer.WriteStartElement("quotes");

                foreach (string quote in quotes)
                    writer.WriteElementString("quote", Convert.ToBase64String(Encoding.UTF8.GetBytes(quote)));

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
