/*
 * Keeps a rotating list of greeting texts in memory and saves it to data/greets.xml under
 * sbotpath, storing each text as Base64 of its UTF-8 bytes. Load must run first because it creates
 * the list that every other member reads. AddMessage and RemMessage rewrite the whole file after
 * each change. NextMessage hands out messages in turn using a shared static cursor. ViewMessages
 * sends the list with the same zero-based indexes that RemMessage accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using sb0t_winGUI;

namespace cb0tServer
{
    class Greetings
    {
        /// <summary>
        /// Created by Load, and every other member assumes it is non-null.
        /// </summary>
        static List<string> messages;
        /// <summary>
        /// Index of the message NextMessage returns next. It can point past the end after removals,
        /// so it is wrapped when read.
        /// </summary>
        static int pos = 0;
        public static bool MessagesExist
        {
            get { return messages.Count > 0; }
        }
        /// <summary>
        /// Returns null on an empty list and otherwise returns the message at pos, then advances.
        /// With three messages, reads give 0, 1, 2, 0 and so on. If removals leave pos at 3 with
        /// only two messages, it resets to 0 first.
        /// </summary>
        public static string NextMessage
        {
            get
            {
                if (messages.Count == 0)
                    return null;
                if (pos >= messages.Count)
                    pos = 0;
                string rv = messages[pos];
                pos++;
                return rv;
            }
        }

        public static void AddMessage(string text)
        {
            messages.Add(text);
            Save();
        }
        /// <summary>
        /// id is the index shown by ViewMessages. An out-of-range id returns false and nothing is
        /// saved. A removal shifts every later index down by one.
        /// </summary>
        public static bool RemMessage(int id)
        {
            if (id < 0 || id >= messages.Count)
                return false;
            messages.RemoveAt(id);
            Save();
            return true;
        }
        /// <summary>
        /// Sends a header, a blank line, one line per message prefixed by its index (or a single
        /// line saying none are set), another blank line and a footer, each as a separate announce
        /// packet.
        /// </summary>
        public static void ViewMessages(UserObject userobj)
        {
            userobj.SendOutboundPacket
                (ServerOutboundPackets.AnnoucePacket("\u0007\u000314GREET MESSAGE LIST"));
            userobj.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket(""));
            if (messages.Count == 0)
                userobj.SendOutboundPacket
                    (ServerOutboundPackets.AnnoucePacket("\u000314No greet messages currently set"));
            else for(int i=0;i<messages.Count;i++)
                userobj.SendOutboundPacket
                    (ServerOutboundPackets.AnnoucePacket("\u000314" + i + " - " + messages[i]));
            userobj.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket(""));
            userobj.SendOutboundPacket
                (ServerOutboundPackets.AnnoucePacket("\u0007\u000314List Complete"));
        }

        /// <summary>
        /// Resets the list and cursor before reading, so a missing or unreadable file leaves an
        /// empty list. Any exception is swallowed, and messages read before the failure are kept.
        /// </summary>
        public static void Load()
        {
            messages = new List<string>();
            pos = 0;
            FileStream fs = null;
            try
            {
                fs = new FileStream(RunOnceFileUpdater.sbotpath + "data/greets.xml", FileMode.Open);
                XmlReader ioreader = XmlReader.Create(new StreamReader(fs));
                ioreader.MoveToContent();
                ioreader.ReadSubtree().ReadToFollowing("greetmessages");

                while (ioreader.ReadToFollowing("item"))
                {
                    ioreader.ReadSubtree().ReadToFollowing("text");
                    // Reverses Save's encoding; text that is not valid Base64 throws and ends the
                    // load.
                    messages.Add(Encoding.UTF8.GetString(Convert.FromBase64String
                        (ioreader.ReadElementContentAsString())));
                }

                ioreader.Close();
                fs.Flush();
                fs.Close();
                
            }
            catch { if (fs != null) fs.Close(); }
        }
        /// <summary>
        /// Rewrites the whole file from the current list. Errors are swallowed after closing the
        /// writer, so callers never see a failure.
        /// </summary>
        static void Save()
        {
            XmlWriter textWriter = null;
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                textWriter = XmlWriter.Create(RunOnceFileUpdater.sbotpath + "data/greets.xml", settings);
                textWriter.WriteStartDocument();
                textWriter.WriteStartElement("greetmessages");

                foreach(string msg in messages)
                {
                    textWriter.WriteStartElement("item");
                    // Base64 of the UTF-8 bytes, which Load decodes.
                    textWriter.WriteElementString
                        ("text", Convert.ToBase64String(Encoding.UTF8.GetBytes(msg)));
                    textWriter.WriteEndElement();
                }

                textWriter.WriteEndElement();
                textWriter.WriteEndDocument();
                textWriter.Flush();
                textWriter.Close();
            }
            catch
            {
                try { if (textWriter != null) textWriter.Close(); }
                catch { }
            }
        }
    }
}
