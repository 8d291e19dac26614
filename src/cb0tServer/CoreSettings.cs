/*
 * Fills the public static settings fields from an XML file by reflection. Each element's name is
 * looked up as a field of CoreSettings, then of WebServerSettings. The element's trimmed text is
 * then converted to that field's type. A field keeps its initializer value unless an element sets
 * it. A failure stops the load, and any fields set before it keep their new values.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;
using sb0t_winGUI;

namespace cb0tServer
{
    /// <summary>
    /// The room's core settings, read from data/settings.xml (one element per field, named as the
    /// field). A missing file or element keeps the default written here.
    /// </summary>
    internal static class CoreSettings
    {
        public static string room_name = "sb0t chat room";
        public static string room_bot = "sb0t";
        public static ushort room_port = 54321;
        public static IPAddress UDPAddress = IPAddress.Any;
        public static IPAddress room_external_ip = IPAddress.Parse("127.0.0.1");
        public static IPAddress additional_host = IPAddress.None;
        public static ushort scas_version = 1;
        public static bool show_on_list = false;
        public static bool allow_audio = true;
        public static bool allow_documents = true;
        public static bool allow_images = true;
        public static bool allow_other = true;
        public static bool allow_software = true;
        public static bool allow_video = true;
        public static bool allow_linked_admins = false;
        public static bool allow_linking = true;
        public static bool allow_inbound_links = false;
        public static bool link_allow_list_only = false;
        public static bool avatars = true;
        public static bool can_dc = true;
        public static bool can_vc = true;
        public static bool supports_custom_emoticons = true;
        public static bool chat_logging = false;
        public static bool clear_ban_enabled = false;
        public static int clear_ban_interval = 24;
        public static int dint = 30;
        public static string password1 = "";
        public static string password2 = "";
        public static string password3 = "";
        public static string password4 = "";
        public static int clients_per_ip = 5;
        public static int flood_limit = 15;
        public static string server_list_url = "http://serverlist.example/servers.txt";
        public static bool autostart = false;

        public static void Load()
        {
            if (!File.Exists(RunOnceFileUpdater.sbotpath + "data/settings.xml"))
                return;

            try
            {
                FileStream fs = new FileStream(RunOnceFileUpdater.sbotpath + "data/settings.xml", FileMode.Open);
                XmlReader reader = XmlReader.Create(new StreamReader(fs));

                reader.MoveToContent();

                // Steps off the root element, so the loop starts at its first child.
                reader.Read();

                while (!reader.EOF)
                {
                    FieldInfo field = typeof(CoreSettings).GetField(reader.Name, BindingFlags.Public | BindingFlags.Static);

                    if (field == null)
                        field = typeof(WebServerSettings).GetField(reader.Name, BindingFlags.Public | BindingFlags.Static);

                    // Whitespace, end tags, comments and unknown element names are skipped one
                    // node at a time; element names must match field names exactly, case included.
                    if (reader.NodeType != XmlNodeType.Element || field == null)
                    {
                        reader.Read();
                        continue;
                    }

                    // ReadElementContentAsString also moves the reader past the element, so this
                    // path needs no Read.
                    string value = reader.ReadElementContentAsString().Trim();

                    if (field.FieldType == typeof(IPAddress))
                        field.SetValue(null, IPAddress.Parse(value));
                    else
                        field.SetValue(null, Convert.ChangeType(value, field.FieldType));
                }

                reader.Close();
                fs.Close();
            }
            catch { }
        }
    }
}
