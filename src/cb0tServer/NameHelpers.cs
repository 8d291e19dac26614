/*
 * Keeps user names within room rules and stores per-user custom name text. Joining and changing
 * names pass through the same filters and are cut to at most 20 UTF-8 bytes. A joining name that
 * ends up too short gets an "anon" fallback, while a name change that does so is refused with
 * null. Custom name entries live in one static in-memory list that is read from and rewritten to
 * data/customnames.xml. Entries are matched to users by IP or guid together with the exact current
 * name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.IO;


namespace cb0tServer
{
    class NameHelpers
    {
        /// <summary>
        /// Held only while the XML file is written, so that two saves never write the file at once.
        /// </summary>
        static Mutex mutex = new Mutex();
        /// <summary>
        /// Shared list behind every custom name lookup, add and remove. LoadCustomNames fills it
        /// and SaveCustomNames writes it back.
        /// </summary>
        static List<CustomNameItem> custom_names = new List<CustomNameItem>();

        /// <summary>
        /// Builds the display name for a user who is joining. It always returns a usable name,
        /// falling back to one built from the user's IP address.
        /// </summary>
        public static string FormatJoiningName(UserObject userobj)
        {
            string returnName = userobj.orgName;

            returnName = Regex.Replace(returnName, "\uFFFC", "", RegexOptions.IgnoreCase);
            returnName = Regex.Replace(returnName, "\f", "", RegexOptions.IgnoreCase);
            returnName = Regex.Replace(returnName, "\u00AD", "", RegexOptions.IgnoreCase);
            returnName = Regex.Replace(returnName, "\"", "", RegexOptions.IgnoreCase);
            returnName = Regex.Replace(returnName, "/", "", RegexOptions.IgnoreCase);
            returnName = Regex.Replace(returnName, @"\\", "", RegexOptions.IgnoreCase);
            returnName = Regex.Replace(returnName, "_", " ", RegexOptions.IgnoreCase);
            // The dot in this pattern is a regex wildcard, so "www" followed by any one character
            // is removed.
            returnName = Regex.Replace(returnName, "www.", "", RegexOptions.IgnoreCase);
            returnName = Regex.Replace(returnName, "aresface", "cockface", RegexOptions.IgnoreCase);

            // Drops one character at a time until the name fits in 20 UTF-8 bytes. For example, 12
            // two-byte characters (24 bytes) lose two characters and end at 20 bytes.
            while (Encoding.UTF8.GetByteCount(returnName) > 20)
                returnName = returnName.Substring(0, returnName.Length - 1);

            // This check runs after truncation, so a name that only becomes equal to the bot's
            // name once cut is still blanked. The empty result then falls into the fallback below.
            if (returnName == CoreSettings.room_bot)
                returnName = "";


            if (Encoding.UTF8.GetByteCount(returnName) < 2)
            {
                byte[] b = userobj.physical_ip.GetAddressBytes();
                returnName = "anon ";

                foreach (byte f in b)
                    returnName += string.Format("{0:x2}", f);
            }
            return returnName;
        }

        /// <summary>
        /// Applies the same filters as FormatJoiningName to a requested new name. It returns null
        /// instead of a fallback when the result is under 2 bytes or equals the bot's name.
        /// </summary>
        public static string FormatChangingName(string proposed_name)
        {
            string returnName = proposed_name;

            returnName = Regex.Replace(returnName, "\uFFFC", "", RegexOptions.IgnoreCase);
            returnName = Regex.Replace(returnName, "\f", "", RegexOptions.IgnoreCase);
            returnName = Regex.Replace(returnName, "\u00AD", "", RegexOptions.IgnoreCase);
            returnName = Regex.Replace(returnName, "\"", "", RegexOptions.IgnoreCase);
            returnName = Regex.Replace(returnName, "/", "", RegexOptions.IgnoreCase);
            returnName = Regex.Replace(returnName, @"\\", "", RegexOptions.IgnoreCase);
            returnName = Regex.Replace(returnName, "_", " ", RegexOptions.IgnoreCase);
            returnName = Regex.Replace(returnName, "www.", "", RegexOptions.IgnoreCase);
            returnName = Regex.Replace(returnName, "aresface", "cockface", RegexOptions.IgnoreCase);

            while (Encoding.UTF8.GetByteCount(returnName) > 20)
                returnName = returnName.Substring(0, returnName.Length - 1);

            if (Encoding.UTF8.GetByteCount(returnName) < 2)
                return null;

            if (returnName == CoreSettings.room_bot)
                return null;
            return returnName;
        }

        /// <summary>
        /// The first entry matching by IP or guid and also by exact name wins. Its text must keep
        /// at least 2 characters once colours are stripped and it is trimmed. When nothing
        /// qualifies, the flag is cleared.
        /// </summary>
        public static void SetCustomName(UserObject userobj)
        {
            foreach (CustomNameItem item in custom_names)
            {
                if (userobj.physical_ip.Equals(item.ip) || userobj.guid.Equals(item.guid))
                {
                    if (userobj.name == item.name && Helpers.StripColors(item.text).Trim().Length >= 2)
                    {
                        userobj.customname = true;
                        userobj.customname_text = item.text;
                        return;
                    }
                }
            }
            userobj.customname = false;
        }

        /// <summary>
        /// The list is cleared before the file check, so a missing file leaves no custom names.
        /// </summary>
        public static void LoadCustomNames()
        {
            custom_names.Clear();
            if (!File.Exists(sb0t_winGUI.RunOnceFileUpdater.sbotpath + "data/customnames.xml"))
            {
                return;
            }

            FileStream fs = null;
            try
            {
                fs = new FileStream(sb0t_winGUI.RunOnceFileUpdater.sbotpath + "data/customnames.xml", FileMode.Open);
                XmlReader reader = XmlReader.Create(new StreamReader(fs));
                reader.MoveToContent();
                // Each field is Base64 and is read in the order SaveCustomNames writes it: guid,
                // name, text, ip.
                reader.ReadSubtree().ReadToFollowing("customnames");
                while (reader.ReadToFollowing("customname"))
                {
                    CustomNameItem item = new CustomNameItem();
                    reader.ReadSubtree().ReadToFollowing("guid");
                    item.guid = new Guid(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    reader.ReadToFollowing("name");
                    item.name = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    reader.ReadToFollowing("text");
                    item.text = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    reader.ReadToFollowing("ip");
                    // The address bytes decide the family: 4 bytes give IPv4 and 16 give IPv6.
                    item.ip = new IPAddress(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    custom_names.Add(item);
                }
                reader.Close();
                fs.Flush();
                fs.Close();
            }
            catch
            { if (fs != null) fs.Close(); }
        }

        /// <summary>
        /// Rewrites the whole file from the in-memory list. Write errors are swallowed, so the file
        /// may lag behind the list.
        /// </summary>
        private static void SaveCustomNames()
        {
            mutex.WaitOne();
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                XmlWriter writer = XmlWriter.Create(sb0t_winGUI.RunOnceFileUpdater.sbotpath + "data/customnames.xml", settings);
                writer.WriteStartDocument();
                writer.WriteStartElement("customnames");
                foreach (CustomNameItem item in custom_names)
                {
                    writer.WriteStartElement("customname");
                    writer.WriteElementString("guid", Convert.ToBase64String(item.guid.ToByteArray()));
                    writer.WriteElementString("name", Convert.ToBase64String(Encoding.UTF8.GetBytes(item.name)));
                    writer.WriteElementString("text", Convert.ToBase64String(Encoding.UTF8.GetBytes(item.text)));
                    writer.WriteElementString("ip", Convert.ToBase64String(item.ip.GetAddressBytes()));
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
            catch
            { }
            // Reached whether or not the write threw, because the catch above handles every
            // exception.
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// Returns null rather than an empty array when there are no entries. Otherwise it returns
        /// a new array, so callers can't resize the shared list through it.
        /// </summary>
        public static CustomNameItem[] GetCustomNames()
        {
            if (custom_names.Count <= 0)
            {
                return null;
            }
            return custom_names.ToArray();
        }

        /// <summary>
        /// An entry that matches updates its text in place and takes the user's current IP and
        /// guid, so a later match works through either one. Otherwise a new entry is appended. Both
        /// paths save the file at once.
        /// </summary>
        public static void AddCustomName(UserObject userobj)
        {
            foreach (CustomNameItem item in custom_names)
            {
                if (userobj.physical_ip.Equals(item.ip) || userobj.guid.Equals(item.guid))
                {
                    if (userobj.name == item.name)
                    {
                        item.text = userobj.customname_text;
						item.ip = userobj.physical_ip;
						item.guid = userobj.guid;
						SaveCustomNames();
                        return;
                    }
                }
            }
            CustomNameItem i = new CustomNameItem();
            i.name = userobj.name;
            i.text = userobj.customname_text;
        	i.ip = userobj.physical_ip;
			i.guid = userobj.guid;
            custom_names.Add(i);
            SaveCustomNames();
        }

        /// <summary>
        /// Removes only the first matching entry and saves only when something was removed.
        /// </summary>
        public static void RemoveCustomName(UserObject userobj)
        {
            for (int i = 0; i < custom_names.Count; i++)
            {
                if (userobj.physical_ip.Equals(custom_names[i].ip) || userobj.guid.Equals(custom_names[i].guid))
                {
                    if (userobj.name == custom_names[i].name)
                    {
                        custom_names.RemoveAt(i);
                        SaveCustomNames();
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// One stored custom name, linking a name and its text to the IP and guid it was last set from.
    /// </summary>
    class CustomNameItem
    {
        public string text;
        public string name;
        public Guid guid;
        public IPAddress ip;
    }
}
