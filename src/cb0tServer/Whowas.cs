using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    /// <summary>
    /// Names and addresses of the users who joined since the room started, newest last.
    /// </summary>
    internal static class Whowas
    {
        static List<WhowasUserItem> items = new List<WhowasUserItem>();

        public static void AddItem(UserObject userobj)
        {
            items.RemoveAll(x => x.name == userobj.name && x.ip.Equals(userobj.physical_ip));

            WhowasUserItem item = new WhowasUserItem();
            item.name = userobj.name;
            item.ip = userobj.physical_ip;
            item.timestamp = DateTime.Now;
            items.Add(item);

            if (items.Count > 1000)
                items.RemoveAt(0);
        }

        // the latest record from the user's address, or null
        public static WhowasUserItem CheckLastSeen(UserObject userobj)
        {
            return items.FindLast(x => x.ip.Equals(userobj.physical_ip));
        }

        public static void Clear()
        {
            items.Clear();
        }

        // records whose name contains the query or whose address starts with it
        public static WhowasUserItem[] Query(string query)
        {
            return items.FindAll(x => x.name.ToUpper().Contains(query.ToUpper()) || x.ip.ToString().StartsWith(query)).ToArray();
        }
    }
}
