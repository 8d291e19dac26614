using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class IdleMonitoring
    {
        public static string AddIdleUser(UserObject userobj) { return null; }
        public static void Clear() { }
        public static string RemIdleUser(UserObject userobj) { return null; }
        public static void SetUser(UserObject userobj) { }
    }
}
