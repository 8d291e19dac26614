using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    /// <summary>
    /// Rules of the PM filter, applied to private messages, from data/pmfilters.xml.
    /// </summary>
    internal static class PMFilters
    {
        static List<FilterItem> filters = new List<FilterItem>();

        public static FilterItem[] GetFilters()
        {
            return filters.ToArray();
        }

        public static void LoadFilters()
        {
            filters = FilterItem.Load("pmfilters.xml");
        }
    }
}
