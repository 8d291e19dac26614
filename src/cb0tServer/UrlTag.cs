/*
 * Holds the URL tag settings in static fields that start with defaults, and loads and saves them
 * as data/urltag.xml. The defaults stay in place when the file is missing. Url and Tag are stored
 * as base64 of their UTF-8 text, and Enabled as its Boolean text. SaveUrlTag holds a mutex while
 * writing so concurrent saves cannot interleave.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Threading;
using sb0t_winGUI;

namespace cb0tServer
{
    class UrlTag
    {
        public static string Url = "http://www.chatserver.example/";
        public static string Tag = "Welcome to sb0t Ares Chat Server";
        public static bool Enabled = false;

        private static Mutex mutex = new Mutex();

        public static void LoadUrlTag()
        {
            if (!File.Exists(RunOnceFileUpdater.sbotpath + "data/urltag.xml"))
            {
                return;
            }

            FileStream fs = null;

            try
            {
                fs = new FileStream(RunOnceFileUpdater.sbotpath + "data/urltag.xml", FileMode.Open);
                XmlReader reader = XmlReader.Create(new StreamReader(fs));

                reader.MoveToContent();

                reader.ReadSubtree().ReadToFollowing("urltag");
                // The reads follow the element order SaveUrlTag writes: enabled, then url, then
                // tag.
                reader.ReadToFollowing("details");

                reader.ReadSubtree().ReadToFollowing("enabled");
                // If a later read fails, fields assigned before the failure keep their new values
                // and the rest keep their old ones.
                Enabled = Boolean.Parse(reader.ReadElementContentAsString());
                reader.ReadToFollowing("url");
                Url = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));
                reader.ReadToFollowing("tag");
                Tag = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));

                reader.Close();
                fs.Flush();
                fs.Close();
            }
            catch { if (fs != null) fs.Close(); }
        }

        public static void SaveUrlTag()
        {
            mutex.WaitOne();

            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                XmlWriter writer = XmlWriter.Create(RunOnceFileUpdater.sbotpath + "data/urltag.xml", settings);

                writer.WriteStartDocument();
                writer.WriteStartElement("urltag");
                writer.WriteStartElement("details");

                // Boolean.ToString writes "True" or "False", which Boolean.Parse accepts when
                // loading.
                writer.WriteElementString("enabled", Enabled.ToString());
                writer.WriteElementString("url", Convert.ToBase64String(Encoding.UTF8.GetBytes(Url)));
                writer.WriteElementString("tag", Convert.ToBase64String(Encoding.UTF8.GetBytes(Tag)));

                writer.WriteEndElement(); // details
                writer.WriteEndElement(); // urltag
                writer.WriteEndDocument();

                writer.Flush();
                writer.Close();
            }
            catch { }

            // The mutex is released after the catch, so a failed write does not leave it held.
            mutex.ReleaseMutex();
        }
    }
}
