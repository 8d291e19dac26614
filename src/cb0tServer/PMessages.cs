using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class PMessages
    {
        public static bool Add(UserObject userobj, string message) { return false; }
        public static void Clear() { }
        public static string IsAdminMsg(UserObject userobj) { return null; }
    }
}
