using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class StringTemplate
    {
        public static string GetString(int id) { return String.Empty; }
        public static void LoadTemplate() { }
    }
}
