using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class AutoLogin
    {
        public static int IsAdmin(UserObject userobj) { return -1; }
        public static void LoadAutoLogins() { }
    }
}
