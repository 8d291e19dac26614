using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    /// <summary>
    /// Personal messages set by admins (#changemessage, the changemessage join filter), matched by
    /// address or guid and put back on the user at each join, vroom change and rename.
    /// </summary>
    internal static class PMessages
    {
        static List<BanItem> messages = new List<BanItem>();

        // false when the user already has this message
        public static bool Add(UserObject userobj, string message)
        {
            BanItem item = messages.Find(x => x.Matches(userobj));

            if (item != null && item.text == message)
                return false;

            if (item == null)
            {
                item = new BanItem(userobj);
                messages.Add(item);
            }

            item.text = message;
            return true;
        }

        public static bool Remove(UserObject userobj)
        {
            return messages.RemoveAll(x => x.Matches(userobj)) > 0;
        }

        public static void Clear()
        {
            messages.Clear();
        }

        // the admin-set message, or null
        public static string IsAdminMsg(UserObject userobj)
        {
            BanItem item = messages.Find(x => x.Matches(userobj));
            return item == null ? null : item.text;
        }
    }
}
