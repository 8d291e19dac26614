/*
 * Names the numeric ids of lines in data/template.txt, so callers pass StringTemplate.GetString a
 * constant instead of a bare number.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    // line ids in data/template.txt
    internal static class StringId
    {
        public const int WelcomeMessage = 1;
        public const int LoginUpdate = 2;
        public const int UserSeen = 3;
        public const int FixYourCaps = 4;
    }
}
