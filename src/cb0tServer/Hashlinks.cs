using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.Crypt;
using Ares.PacketHandlers;
using ZLib;

namespace cb0tServer
{
    internal static class Hashlinks
    {
        public static ChannelListItem DecodeHashlink(string hashlink) { return null; }

        // arlnk:// and the Base64 of the room record (name, IP, port), zlib-compressed and AresCrypt-encrypted.
        public static string EncodeHashlink(ChannelListItem room)
        {
            AresDataPacket packet = new AresDataPacket();
            packet.WriteString(room.name);
            packet.WriteIP(room.externalIp);
            packet.WriteInt16(room.port);
            return "arlnk://" + Convert.ToBase64String(AresCrypt.e67(Zlib.Compress(packet.ToByteArray()), 0x55AA));
        }
    }
}
