using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    /// <summary>
    /// Users who went idle ("/me idles"), by name and address, so the idle state and its start
    /// time hold when they rejoin.
    /// </summary>
    internal static class IdleMonitoring
    {
        static List<BanItem> idle_users = new List<BanItem>();

        public static string AddIdleUser(UserObject userobj)
        {
            idle_users.RemoveAll(x => Matches(x, userobj));
            idle_users.Add(new BanItem(userobj));
            userobj.idle = true;
            return "\x000314" + userobj.name + " is now idle";
        }

        public static void Clear()
        {
            idle_users.Clear();
        }

        // null when the user was not idle
        public static string RemIdleUser(UserObject userobj)
        {
            userobj.idle = false;
            BanItem item = idle_users.Find(x => Matches(x, userobj));

            if (item == null)
                return null;

            idle_users.Remove(item);
            TimeSpan span = DateTime.Now - item.time;
            return "\x000314" + userobj.name + " is back after being idle for " + (int)span.TotalHours + "h " + span.Minutes + "m " + span.Seconds + "s";
        }

        // on join: a user who left while idle is still idle
        public static void SetUser(UserObject userobj)
        {
            userobj.idle = idle_users.Exists(x => Matches(x, userobj));
        }

        static bool Matches(BanItem item, UserObject userobj)
        {
            return item.name == userobj.name && userobj.physical_ip.Equals(item.ip);
        }
    }
}
