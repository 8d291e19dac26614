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
        private bool GlobalCommand(UserObject userobj, string command, string args, bool in_main)
        {
            switch (command)
            {
                case "help":
                    this.OnHelp(userobj, true);
                    return true;

                case "pmhelp":
                    this.OnHelp(userobj, false);
                    return true;
            }

            return false;
        }
    }
}
