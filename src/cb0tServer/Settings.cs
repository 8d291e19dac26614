using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class Settings
    {
        public static bool admins;
        public static bool caps;
        public static bool clock;
        public static bool colors;
        public static bool customname;
        public static bool dtopic;
        public static bool filter;
        public static bool general;
        public static bool greet;
        public static bool idle;
        public static bool last_seen;
        public static List<ushort> locked_vrooms = new List<ushort>();
        public static int mtimeout;
        public static List<string> pm_block = new List<string>();
        public static bool pmgreet;
        public static bool room_info;
        public static bool silenced;
        public static bool stealth;
        public static void Load() { }
        public static void ViewGreetMsg(UserObject userobj) { }
        public static void ViewPMGreetMsg(UserObject userobj) { }
    }
}
