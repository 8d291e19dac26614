using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class Lowers
    {
        public static void AddLower(UserObject userobj) { }
        public static void ClearLowers() { }
        public static bool IsLowered(UserObject userobj) { return false; }
    }
}
