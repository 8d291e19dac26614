/*
 * Small shared helpers for the room: a flood counter of linked texts, placeholder expansion for
 * the topic text, caps detection, text filters, Unix time and a lookup of data file paths that
 * prefers the data folder and falls back to the shipped copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using sb0t_winGUI;

namespace cb0tServer
{
    internal static class Helpers
    {
        // linked public texts, emotes and announces since the last ClearTextFloods (every 60 seconds)
        public static int link_flood_text;

        /// <summary>
        /// Must hold 26 characters, one per letter a to z, or UnicodeText reads past its end.
        /// </summary>
        static string kewl_letters = "αв¢∂єƒgнιјкℓмησρqяѕтυνωχуz";

        public static void AddLinkFloodText()
        {
            link_flood_text++;
        }

        public static void ClearTextFloods()
        {
            link_flood_text = 0;
        }

        // +e main topic, +n name, +ip address, +v client version
        public static string DTopic(UserObject userobj)
        {
            return Settings.dtopic_msg.Replace("+e", Topics.GetMainTopic()).Replace("+n", userobj.name)
                .Replace("+ip", userobj.physical_ip.ToString()).Replace("+v", userobj.version);
        }

        public static bool IsCAPSFlooding(string text)
        {
            int letters = 0, caps = 0;

            foreach (char c in text)
            {
                if (!char.IsLetter(c)) continue;
                letters++;
                if (char.IsUpper(c)) caps++;
            }

            // Flooding means at least 6 letters with 75% or more of them upper case, checked in
            // integers as caps*4 >= letters*3; e.g. 8 letters with 6 caps gives 24 >= 24, true,
            // while any text with fewer than 6 letters is never flooding.
            return letters >= 6 && caps * 4 >= letters * 3;
        }

        public static string RemoveChars(string text, string chars)
        {
            // chars is escaped, so it is removed as one literal substring, not as a set of
            // characters, ignoring case: RemoveChars("aXbxc", "x") gives "abc".
            return Regex.Replace(text, Regex.Escape(chars), "", RegexOptions.IgnoreCase);
        }

        // colour (\x03 or \x05 and two digits), bold, underline and italic codes
        public static string StripColors(string text)
        {
            // The colour alternative comes first so a code and its two digits go together:
            // "\x0304hi" becomes "hi"; a lone \x03 without digits is still removed.
            return Regex.Replace(text, @"[\x03\x05][0-9]{2}|[\x02\x03\x05\x06\x07\x09]", "");
        }

        public static string UnicodeText(string text)
        {
            StringBuilder sb = new StringBuilder();

            foreach (char c in text)
            {
                char l = char.ToLower(c);
                // Only a to z after lower-casing are mapped, by alphabet position into
                // kewl_letters ('a' to index 0, 'z' to 25); digits, punctuation and other scripts
                // pass through.
                sb.Append(l >= 'a' && l <= 'z' ? kewl_letters[l - 'a'] : c);
            }

            return sb.ToString();
        }

        public static uint UnixTime()
        {
            // Unix time: whole seconds since the epoch in UTC, with the fraction dropped by the
            // cast.
            return (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        // data/<name> in sbotpath, else the copy shipped next to the program
        public static string DataFile(string name)
        {
            string path = RunOnceFileUpdater.sbotpath + "data/" + name;

            // The fallback is returned without checking that it exists, so callers still have to
            // handle a missing file.
            if (!File.Exists(path))
                path = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + "/data/" + name;

            return path;
        }
    }
}
