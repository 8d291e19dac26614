/*
 * Holds one custom emote as a plain record: the shortcut text that triggers it, a size byte and
 * the image bytes, all set once by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal class CustomEmoteItem
    {
        public CustomEmoteItem(string shortcut, byte size, byte[] image)
        {
            this.shortcut = shortcut;
            this.size = size;
            this.image = image;
        }
        public byte[] image;
        public string shortcut;
        public byte size;
    }
}
