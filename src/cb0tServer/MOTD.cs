using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class MOTD
    {
        public static void LoadMotd() { }
        public static void ViewMotd(UserObject userobj) { }
    }
}
