using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class Helpers
    {
        public static void AddLinkFloodText() { }
        public static void ClearTextFloods() { }
        public static string DTopic(UserObject userobj) { return null; }
        public static bool IsCAPSFlooding(string text) { return false; }
        public static string RemoveChars(string text, string chars) { return null; }
        // Drops colour codes (\x03 and \x05 with two digits) and the bold, underline and italic
        // codes (\x06, \x07, \x09).
        public static string StripColors(string text)
        {
            return Regex.Replace(text, "\x03[0-9]{2}|\x05[0-9]{2}|[\x06\x07\x09]", "");
        }
        public static string UnicodeText(string text) { return null; }
        public static uint UnixTime()
        {
            return (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
