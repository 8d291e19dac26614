/*
 * Keeps room-wide counters in static fields that any code can update. For example, UserObject adds
 * each fully sent packet's length to BytesSent. Clear zeroes every counter and resets StartTime to
 * the current local time.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class Stats
    {
        public static int BannedUsers;
        public static ulong BytesReceived;
        public static int KickedUsers;
        public static ushort PeakUserCount;
        public static int UsersParted;
        public static ulong BytesSent;
        public static int JoinedUsers;
        public static DateTime StartTime = DateTime.Now;

        public static void Clear()
        {
            BannedUsers = 0;
            BytesReceived = 0;
            BytesSent = 0;
            KickedUsers = 0;
            PeakUserCount = 0;
            UsersParted = 0;
            JoinedUsers = 0;
            StartTime = DateTime.Now;
        }
    }
}
