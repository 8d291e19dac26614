/*
 * Keeps a rolling window of the 10 most recent lines and replays them as announces to one user.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    /// <summary>
    /// The last lines of room 0, shown to each joiner while enabled (#history).
    /// </summary>
    internal static class ChatHistory
    {
        public static bool enabled = true;

        static List<string> lines = new List<string>();

        public static void AddLine(string text)
        {
            if (!enabled) return;

            lines.Add(text);

            // The 11th add drops the oldest line, so the window stays at 10.
            if (lines.Count > 10)
                lines.RemoveAt(0);
        }

        public static void Init()
        {
            lines.Clear();
        }

        public static void ViewHistory(UserObject userobj)
        {
            // When disabled, the stored lines are kept but not shown.
            if (!enabled) return;

            foreach (string line in lines)
                userobj.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket(line));
        }
    }
}
