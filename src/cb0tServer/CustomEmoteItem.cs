using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal class CustomEmoteItem
    {
        public byte[] image;
        public string shortcut;
        public byte size;
    }
}
