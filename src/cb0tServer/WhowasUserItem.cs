/*
 * One who-was record: a name, an address and the local time Whowas added it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal class WhowasUserItem
    {
        public string name;
        public IPAddress ip;
        public DateTime timestamp;
    }
}
