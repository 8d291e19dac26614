/*
 * Keeps the kiddied users as BanItem records so the state can be found again by matching a user.
 * AddKiddy skips users who already match a record, and RemoveKiddy drops every matching record.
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
    /// Kiddied users, matched by address or guid so it holds across rejoins.
    /// </summary>
    internal static class Kiddys
    {
        static List<BanItem> kiddied_users = new List<BanItem>();

        public static void AddKiddy(UserObject userobj)
        {
            if (!IsKiddied(userobj)) kiddied_users.Add(new BanItem(userobj));
        }

        public static bool RemoveKiddy(UserObject userobj)
        {
            // True only when at least one record was removed.
            return kiddied_users.RemoveAll(x => x.Matches(userobj)) > 0;
        }

        public static void ClearKiddys()
        {
            kiddied_users.Clear();
        }

        public static bool IsKiddied(UserObject userobj)
        {
            return kiddied_users.Exists(x => x.Matches(userobj));
        }
    }
}
