using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    /// <summary>
    /// The message of the day from data/motd.txt, shown line by line to each joiner (+n is the name).
    /// </summary>
    internal static class MOTD
    {
        static string[] lines = new string[0];

        public static void LoadMotd()
        {
            try
            {
                lines = File.ReadAllLines(Helpers.DataFile("motd.txt"));
            }
            catch
            {
                lines = new string[0];
            }
        }

        public static void ViewMotd(UserObject userobj)
        {
            foreach (string line in lines)
                userobj.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket(line.Replace("+n", userobj.name)));
        }
    }
}
