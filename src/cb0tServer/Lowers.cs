using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    /// <summary>
    /// Lowered users (their text goes out in lower case), matched by address or guid so it holds
    /// across rejoins.
    /// </summary>
    internal static class Lowers
    {
        static List<BanItem> lowered_users = new List<BanItem>();

        public static void AddLower(UserObject userobj)
        {
            if (!IsLowered(userobj)) lowered_users.Add(new BanItem(userobj));
        }

        public static bool RemoveLower(UserObject userobj)
        {
            return lowered_users.RemoveAll(x => x.Matches(userobj)) > 0;
        }

        public static void ClearLowers()
        {
            lowered_users.Clear();
        }

        public static bool IsLowered(UserObject userobj)
        {
            return lowered_users.Exists(x => x.Matches(userobj));
        }
    }
}
