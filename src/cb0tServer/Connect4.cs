using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal class Connect4
    {
        public UserObject player1;
        public UserObject player2;
        public ushort vroom;
        public void OnText(UserObject userobj, string text) { }
    }
}
