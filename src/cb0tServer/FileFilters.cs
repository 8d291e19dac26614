using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    /// <summary>
    /// Rules of the file filter, applied to shared file names, from data/filefilters.xml.
    /// </summary>
    internal static class FileFilters
    {
        static List<FilterItem> filters = new List<FilterItem>();

        public static FilterItem[] GetFilters()
        {
            return filters.ToArray();
        }

        public static void LoadFilters()
        {
            filters = FilterItem.Load("filefilters.xml");
        }
    }
}
