/*
 * Loads the rules of one filter file from the data folder into FilterItem objects; FileFilters,
 * JoinFilters and PMFilters each call Load with their own file name. Every field is stored as
 * Base64 of UTF-8 bytes and decoded here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using sb0t_winGUI;

namespace cb0tServer
{
    /// <summary>
    /// One filter rule: the text it looks for, what it does (its type) and that action's text.
    /// </summary>
    internal class FilterItem
    {
        public string args;
        public string trigger;
        public string type;

        // reads data/<file>: <filters><filter><trigger/><type/><args/></filter>...</filters>, each Base64
        public static List<FilterItem> Load(string file)
        {
            List<FilterItem> list = new List<FilterItem>();

            // A missing file gives an empty list, so that filter simply has no rules.
            if (!File.Exists(RunOnceFileUpdater.sbotpath + "data/" + file))
                return list;

            try
            {
                FileStream fs = new FileStream(RunOnceFileUpdater.sbotpath + "data/" + file, FileMode.Open);
                XmlReader reader = XmlReader.Create(new StreamReader(fs));
                reader.MoveToContent();
                reader.ReadSubtree().ReadToFollowing("filters");

                // Within each filter the three elements are read in the order trigger, type, args;
                // any parse or Base64 error ends the loop, and the catch returns the rules read so
                // far.
                while (reader.ReadToFollowing("filter"))
                {
                    FilterItem item = new FilterItem();
                    reader.ReadSubtree().ReadToFollowing("trigger");
                    item.trigger = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    reader.ReadToFollowing("type");
                    item.type = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    reader.ReadToFollowing("args");
                    item.args = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    list.Add(item);
                }

                reader.Close();
                fs.Close();
            }
            catch { }

            return list;
        }
    }
}
