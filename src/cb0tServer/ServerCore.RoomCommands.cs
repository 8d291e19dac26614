using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using Ares.ServerComponents;

namespace cb0tServer
{
    public partial class ServerCore
    {
        private bool RoomCommand(UserObject userobj, string command, string args, bool in_main) { return false; }
    }
}
