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
        private void CheckFirewall() { }
        private void DownloadServerListWorker() { }
        private void ExpireFirewallTests() { }
        private void ExpireList() { }
        private bool LoadRooms() { return false; }
        private void PushMyRoom() { }
        private void SaveRooms(bool b) { }
        private void ServiceUDPListener() { }
        private bool UdpCommand(UserObject userobj, string command, string args, bool in_main) { return false; }
    }
}
