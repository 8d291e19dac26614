using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class Bans
    {
        public static void AddBan(UserObject userobj) { }
        public static void ClearBans() { }
        public static bool IsBanned(UserObject userobj) { return false; }
        public static void LoadBans() { }
    }
}
