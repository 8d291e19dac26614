using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal class TorList
    {
        private List<IPAddress> exits = new List<IPAddress>();

        public bool IsExit(IPAddress ip)
        {
            return this.exits.Contains(ip);
        }

        public void Update() { }
    }
}
