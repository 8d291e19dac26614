using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class Muzzles
    {
        public static void CheckTimeouts() { }
        public static void ClearMuzzles() { }
        public static bool IsMuzzled(UserObject userobj) { return false; }
    }
}
