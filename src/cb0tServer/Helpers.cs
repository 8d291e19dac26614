using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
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
        public static string StripColors(string text) { return null; }
        public static string UnicodeText(string text) { return null; }
        public static uint UnixTime()
        {
            return (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
