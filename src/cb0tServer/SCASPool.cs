using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class SCASPool
    {
        public static SCASObject[] scas_items = new SCASObject[20];
        public static void Broadcast(byte[] data) { }
        public static int GetNextAvailableSocketId() { return 0; }
        public static void KillSessions() { }
    }
}
