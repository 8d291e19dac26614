/*
 * Holds the room's command switches and messages as public static fields and persists them by
 * reflection. Save writes each public static field as an element named after it, and Load looks
 * each element name back up as a field and converts its decoded text to the field's type. A new
 * bool, int or string field is therefore saved and loaded with no other change, as long as
 * Convert.ChangeType can read back the ToString text. The two greeting methods send the configured
 * messages with +n replaced by the user's name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using sb0t_winGUI;

namespace cb0tServer
{
    /// <summary>
    /// The switches and messages that the room's commands change, kept in data/options.xml (one
    /// element per field, named as the field, Base64 of its text; lists one item a line).
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Serializes Save so that two saves do not write the file at the same time. Load does not
        /// take this mutex.
        /// </summary>
        static Mutex mutex = new Mutex();

        public static bool admins = true;
        public static bool anon = false;
        public static bool caps = false;
        public static bool clock = false;
        public static bool colors = true;
        public static bool customname = true;
        public static bool dtopic = false;
        public static string dtopic_msg = "+e - welcome +n";
        public static bool durl = false;
        public static bool filter = false;
        public static bool general = true;
        public static bool greet = true;
        public static bool idle = true;
        public static bool last_seen = false;
        public static List<ushort> locked_vrooms = new List<ushort>();
        public static int mtimeout = 0;
        public static List<string> pm_block = new List<string>();
        public static bool pmgreet = false;
        public static string pmgreet_msg = "Welcome to the room, +n";
        public static bool room_info = false;
        public static bool sharefiles = false;
        public static bool silenced = false;
        public static string status_msg = "";
        public static bool stealth = false;

        public static void Load()
        {
            // With no file, every field keeps its default value.
            if (!File.Exists(RunOnceFileUpdater.sbotpath + "data/options.xml"))
                return;

            try
            {
                FileStream fs = new FileStream(RunOnceFileUpdater.sbotpath + "data/options.xml", FileMode.Open);
                XmlReader reader = XmlReader.Create(new StreamReader(fs));
                reader.MoveToContent();
                // MoveToContent stops on the root options element, and this Read steps inside it
                // so the loop begins at the first field element.
                reader.Read();

                while (!reader.EOF)
                {
                    // Non-element nodes such as whitespace, and elements with no matching public
                    // static field, are skipped one node at a time.
                    FieldInfo field = reader.NodeType == XmlNodeType.Element ? typeof(Settings).GetField(reader.Name, BindingFlags.Public | BindingFlags.Static) : null;

                    if (field == null)
                    {
                        reader.Read();
                        continue;
                    }

                    // ReadElementContentAsString also moves past the element, so this path needs
                    // no further Read. The value is Base64 text that decodes to UTF-8.
                    string value = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    // The split only matters for the lists. RemoveEmptyEntries makes an empty
                    // value give an empty list, and a value of "1\n5" gives locked_vrooms [1, 5].
                    string[] items = value.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    if (field.FieldType == typeof(List<string>))
                        pm_block = new List<string>(items);
                    else if (field.FieldType == typeof(List<ushort>))
                        locked_vrooms = new List<ushort>(Array.ConvertAll(items, ushort.Parse));
                    else
                        field.SetValue(null, Convert.ChangeType(value, field.FieldType));
                }

                reader.Close();
                fs.Close();
            }
            catch { }
        }

        public static void Save()
        {
            mutex.WaitOne();

            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                XmlWriter writer = XmlWriter.Create(RunOnceFileUpdater.sbotpath + "data/options.xml", settings);
                writer.WriteStartDocument();
                writer.WriteStartElement("options");

                foreach (FieldInfo field in typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    object value = field.GetValue(null);
                    // Lists are joined with newlines, which Load splits on when it reads them
                    // back.
                    string text = value is List<string> ? string.Join("\n", pm_block) : value is List<ushort> ? string.Join("\n", locked_vrooms) : value.ToString();
                    writer.WriteElementString(field.Name, Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
            catch { }

            // The mutex is released after the catch, so a failed write still frees it for the next
            // Save.
            mutex.ReleaseMutex();
        }

        // the next greeting of Greetings to the joiner's vroom
        public static void ViewGreetMsg(UserObject userobj)
        {
            // When NextMessage returns null, no greeting is sent.
            string text = Greetings.NextMessage;

            if (text != null)
                UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.AnnoucePacket(text.Replace("+n", userobj.name)));
        }

        public static void ViewPMGreetMsg(UserObject userobj)
        {
            // Sent only to the joining user, as a private message from the bot's name.
            userobj.SendOutboundPacket(ServerOutboundPackets.PMPacket(CoreSettings.room_bot, pmgreet_msg.Replace("+n", userobj.name)));
        }
    }
}
