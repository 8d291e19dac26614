/*
 * Holds one shared file's type, size, name, search text and raw data. UserObject keeps a list of
 * these and removes entries whose search text and size both match.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal class SharedFileObject
    {
        public SharedFileObject() { }
        public SharedFileObject(byte type, uint size, byte[] data, string name, string search)
        {
            this.type = type;
            this.size = size;
            this.content = data;
            this.name = name;
            this.search = search;
        }
        public byte[] content;
        public string name;
        public string search;
        public uint size;
        public byte type;
    }
}
