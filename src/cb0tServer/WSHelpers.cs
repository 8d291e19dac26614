using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class WSHelpers
    {
        public static bool PopulateOutboundPackets(WebClientObject client) { return false; }
        public static bool ProcessReceivedLine(WebClientObject client, byte[] line) { return false; }
    }
}
