using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class OtherLogs
    {
        public static void WriteCacheLog(string text) { }
        public static void WriteChatLog(string text) { }
    }
}
