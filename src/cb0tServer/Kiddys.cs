using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class Kiddys
    {
        public static void ClearKiddys() { }
        public static bool IsKiddied(UserObject userobj) { return false; }
    }
}
