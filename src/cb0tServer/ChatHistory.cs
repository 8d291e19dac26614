using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class ChatHistory
    {
        public static void AddLine(string text) { }
        public static void Init() { }
        public static void ViewHistory(UserObject userobj) { }
    }
}
