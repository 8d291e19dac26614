using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    /// <summary>
    /// Rules of the join filter, applied to joining users, from data/joinfilters.xml.
    /// </summary>
    internal static class JoinFilters
    {
        static List<FilterItem> filters = new List<FilterItem>();

        public static FilterItem[] GetFilters()
        {
            return filters.ToArray();
        }

        public static void LoadFilters()
        {
            filters = FilterItem.Load("joinfilters.xml");
        }
    }
}
