using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Ares.CommonObjects;
using Ares.Crypt;
using Ares.PacketHandlers;

namespace cb0tServer
{
    /// <summary>
    /// Room hashlinks: "arlnk://" + base64 of the AresCrypt-encrypted, zlib-compressed room record
    /// ("CHATCHANNEL", 0, external IP, port, name).
    /// </summary>
    internal static class Hashlinks
    {
        /// <summary>
        /// The same key encrypts and decrypts, so links made with another key will not decode here.
        /// </summary>
        private const int key = 28435;

        public static string EncodeHashlink(ChannelListItem room)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteString("CHATCHANNEL");
            p.WriteIP(room.externalIp);
            p.WriteInt16(room.port);
            p.WriteString(room.name);

            return "arlnk://" + Convert.ToBase64String(AresCrypt.e67(ZLib.Zlib.Compress(p.ToByteArray()), key));
        }

        // null when the text is not a room hashlink
        public static ChannelListItem DecodeHashlink(string hashlink)
        {
            try
            {
                string text = hashlink.Trim();

                if (text.ToLower().StartsWith("arlnk://"))
                    text = text.Substring(8);

                // Base64, then decrypt with the same key, then decompress: the exact reverse of
                // EncodeHashlink.
                AresDataPacket p = new AresDataPacket(ZLib.Zlib.Decompress(AresCrypt.d67(Convert.FromBase64String(text), key), false));

                // A packet whose first string is not the marker is rejected before the address,
                // port and name are read; any exception on the way also ends in null.
                if (p.ReadString() != "CHATCHANNEL")
                    return null;

                ChannelListItem room = new ChannelListItem();
                room.externalIp = p.ReadIP();
                room.port = p.ReadInt16();
                room.name = p.ReadString();
                return room;
            }
            catch
            {
                return null;
            }
        }
    }
}
