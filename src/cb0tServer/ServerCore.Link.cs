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
        private bool LinkFilterPM(LinkedUserObject user, string text) { return true; }
        private string LinkFilterText(LinkedUserObject user, string text) { return text; }
        private void OnLinkedAdminCommand(LinkedUserObject admin, string command, UserObject target, string args) { }
        private bool LinkCommand(UserObject userobj, string command, string args, bool in_main) { return false; }
    }
}
