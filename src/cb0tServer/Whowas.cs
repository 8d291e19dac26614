using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class Whowas
    {
        public static void AddItem(UserObject userobj) { }
        public static WhowasUserItem CheckLastSeen(UserObject userobj) { return null; }
        public static void Clear() { }
    }
}
