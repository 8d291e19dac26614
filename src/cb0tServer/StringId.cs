using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class StringId
    {
        public const int FixYourCaps = 0;
        public const int LoginUpdate = 0;
        public const int UserSeen = 0;
        public const int WelcomeMessage = 0;
    }
}
