/*
 * Builds the outbound messages for the SCAS side. Each static method writes fields into a fresh
 * AresDataPacket in a fixed order. It then passes ToAresPacket a number that is different for
 * every message kind. No state is shared between calls. Callers pick the method that matches the
 * event and send the returned bytes, as RecheckPoolForHosts does with UpdateUserItem through
 * SCASPool.Broadcast.
 */
using System;
using System.IO.Compression;
using Ares.PacketHandlers;

namespace cb0tServer 
{
    class SCASOutboundPackets
    {

        /// <summary>
        /// The body is only the 16-bit scas_version from CoreSettings.
        /// </summary>
        public static byte[] LoginAck()
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteInt16(CoreSettings.scas_version);
            return p.ToAresPacket(2);
        }

        /// <summary>
        /// UpdateUserItem and JoinedItem write the same field order: id, name, version, ip, level,
        /// host flag, vroom. Only the number passed to ToAresPacket (3, 5 or 6) tells the three
        /// apart, so changing one layout without the others would make them differ.
        /// </summary>
        public static byte[] UserListItem(UserObject userobj)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteInt16(userobj.id);
            p.WriteString(userobj.name);
            p.WriteString(userobj.version);
            p.WriteIP(userobj.physical_ip);
            p.WriteByte(userobj.level);
            // The host bool goes out as one byte: 1 for a host, 0 otherwise.
            p.WriteByte(userobj.host ? (byte)1 : (byte)0);
            p.WriteInt16(userobj.vroom);

            return p.ToAresPacket(3);
        }

        /// <summary>
        /// Carries no user data, only a single zero byte.
        /// </summary>
        public static byte[] UserListEnd()
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteByte(0);
            return p.ToAresPacket(4);
        }

        public static byte[] UpdateUserItem(UserObject userobj)
        {
            AresDataPacket p = new AresDataPacket();

            p.WriteInt16(userobj.id);
            p.WriteString(userobj.name);
            p.WriteString(userobj.version);
            p.WriteIP(userobj.physical_ip);
            p.WriteByte(userobj.level);
            p.WriteByte(userobj.host ? (byte)1 : (byte)0);
            p.WriteInt16(userobj.vroom);

            return p.ToAresPacket(5);
        }

        public static byte[] JoinedItem(UserObject userobj)
        {
            AresDataPacket p = new AresDataPacket();

            p.WriteInt16(userobj.id);
            p.WriteString(userobj.name);
            p.WriteString(userobj.version);
            p.WriteIP(userobj.physical_ip);
            p.WriteByte(userobj.level);
            p.WriteByte(userobj.host ? (byte)1 : (byte)0);
            p.WriteInt16(userobj.vroom);

            return p.ToAresPacket(6);
        }

        /// <summary>
        /// Only the 16-bit id is written.
        /// </summary>
        public static byte[] PartedItem(UserObject userobj)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteInt16(userobj.id);
            return p.ToAresPacket(7);
        }

        public static byte[] MainTopic()
        {
            AresDataPacket p = new AresDataPacket();

            // The topic from Topics.GetMainTopic(true) is the whole body and is written with the
            // false flag.
            p.WriteString(Topics.GetMainTopic(true), false);

            return p.ToAresPacket(10);
        }

        public static byte[] MainUrl()
        {
            AresDataPacket p = new AresDataPacket();

            // When the url tag is disabled, two zero bytes take the places of the url and tag
            // strings.
            if (UrlTag.Enabled)
            {
                p.WriteString(UrlTag.Url);
                p.WriteString(UrlTag.Tag);
            }
            else
            {
                p.WriteBytes(new Byte[2] { 0, 0 });
            }

            return p.ToAresPacket(20);
        }

        public static byte[] PublicText(UserObject userobj, String text)
        {
            AresDataPacket p = new AresDataPacket();

            // PublicText, EmoteText, MuzzleText and HostPM share this id-then-text layout and
            // differ only in the number 40, 41, 42 or 50.
            p.WriteInt16(userobj.id);
            p.WriteString(text, false);

            return p.ToAresPacket(40);
        }

        public static byte[] EmoteText(UserObject userobj, String text)
        {
            AresDataPacket p = new AresDataPacket();

            p.WriteInt16(userobj.id);
            p.WriteString(text, false);

            return p.ToAresPacket(41);
        }

        public static byte[] MuzzleText(UserObject userobj, String text)
        {
            AresDataPacket p = new AresDataPacket();

            p.WriteInt16(userobj.id);
            p.WriteString(text, false);

            return p.ToAresPacket(42);
        }

        public static byte[] CommandText(String text)
        {
            AresDataPacket p = new AresDataPacket();

            p.WriteString(text, false);

            return p.ToAresPacket(45);
        }

        public static byte[] HostPM(UserObject userobj, String text)
        {
            AresDataPacket p = new AresDataPacket();

            p.WriteInt16(userobj.id);
            p.WriteString(text, false);

            return p.ToAresPacket(50);
        }

        /// <summary>
        /// Linked users are sent by name alone, with no id, ip or level written.
        /// </summary>
        public static byte[] LinkUserListItem(LinkedUserObject userobj)
        {
            AresDataPacket p = new AresDataPacket();

            p.WriteString(userobj.name, false);

            return p.ToAresPacket(60);

        }

        public static byte[] LinkJoinedItem(LinkedUserObject userobj)
        {
            AresDataPacket p = new AresDataPacket();

            p.WriteString(userobj.name, false);

            return p.ToAresPacket(61);
        }

        public static byte[] LinkPartedItem(String name)
        {
            AresDataPacket p = new AresDataPacket();

            p.WriteString(name, false);

            return p.ToAresPacket(62);
        }

        public static byte[] LinkPublicText(String name, String text)
        {
            AresDataPacket p = new AresDataPacket();

            // The name uses the default WriteString overload and only the trailing text passes
            // false. LinkEmoteText repeats this layout with number 64.
            p.WriteString(name);
            p.WriteString(text, false);

            return p.ToAresPacket(63);
        }

        public static byte[] LinkEmoteText(String name, String text)
        {
            AresDataPacket p = new AresDataPacket();

            p.WriteString(name);
            p.WriteString(text, false);

            return p.ToAresPacket(64);
        }
    }
}
