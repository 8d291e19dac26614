using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    /// <summary>
    /// Rules of the word filter, applied to public text and emotes, from data/wordfilters.xml.
    /// </summary>
    internal static class WordFilters
    {
        static List<FilterItem> filters = new List<FilterItem>();

        public static FilterItem[] GetFilters()
        {
            return filters.ToArray();
        }

        public static void LoadFilters()
        {
            filters = FilterItem.Load("wordfilters.xml");
        }
    }
}
