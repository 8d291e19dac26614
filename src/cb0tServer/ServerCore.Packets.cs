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
        private void IPSend(UserObject userobj) { }
        private void OnDnsAfter(UserObject userobj) { }
        private void OnTimer() { }
        private void ProcessReceivedPacket(UserObject client, byte id, AresDataPacket packet) { }
    }
}
