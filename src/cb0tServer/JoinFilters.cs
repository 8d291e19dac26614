using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class JoinFilters
    {
        public static FilterItem[] GetFilters() { return null; }
        public static void LoadFilters() { }
    }
}
