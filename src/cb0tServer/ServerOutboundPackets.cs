/*
 * Builds the packets the room sends to Ares chat clients and to a linked room, each a new
 * AresDataPacket whose fields are written in the order the receiver reads them and then framed
 * with a packet id by ToAresPacket. Many public methods are thin wrappers over four private
 * shapes: Text (one trailing string), NameText (a name, then a trailing string), NameData (a name,
 * then raw bytes) and Ident (a lone 16-bit ident). Link packets either nest a complete client
 * frame inside another frame (0x67, 0x68) or write a layout of their own. No state is kept between
 * calls, so the methods can be called in any order, and each reads the current CoreSettings and
 * user fields at the moment it is called. WriteString is passed false only for a string that ends
 * its packet.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    /// <summary>
    /// Packets for Ares chat clients and for a linked room, by Ares chat protocol id.
    /// </summary>
    internal static class ServerOutboundPackets
    {
        /// <summary>
        /// Sent as the version string in packet 92, and also used as the bot's personal message in
        /// PersonalMessageBotPacket.
        /// </summary>
        private const string server_version = "Ares chat server 1.0";

        /// <summary>
        /// Packet 3 holds the user's name, followed by the room name as its final field.
        /// </summary>
        public static byte[] AckPacket(UserObject userobj)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteString(userobj.name);
            p.WriteString(CoreSettings.room_name, false);
            return p.ToAresPacket(3);
        }

        /// <summary>
        /// Packet 44 with the text as its only field. LinkAnnouncePacket nests this whole frame,
        /// and Settings.ViewGreetMsg broadcasts it.
        /// </summary>
        public static byte[] AnnoucePacket(string text)
        {
            return Text(44, text);
        }

        /// <summary>
        /// Avatar packet 9 for the bot with no image. NameData writes an empty array in place of
        /// null, so the packet ends right after the bot name.
        /// </summary>
        public static byte[] AvatarBotPacket()
        {
            return NameData(9, CoreSettings.room_bot, null);
        }

        public static byte[] AvatarPacket(LinkedUserObject userobj)
        {
            return NameData(9, userobj.name, userobj.avatar);
        }

        /// <summary>
        /// Both AvatarPacket overloads write the same bytes, the name followed by the stored avatar
        /// bytes as they are, and differ only in the user type they take.
        /// </summary>
        public static byte[] AvatarPacket(UserObject userobj)
        {
            return NameData(9, userobj.name, userobj.avatar);
        }

        // The metadata of the bot's one shared file: a blank 20-byte hash, then its name.
        public static byte[] BrowseBotFile(SharedFileObject file)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteBytes(new byte[20]);
            p.WriteString(file.name);
            // Returns the bytes without a packet id or frame, unlike the other builders here.
            return p.ToByteArray();
        }

        public static byte[] BrowseEndPacket(ushort ident)
        {
            return Ident(53, ident);
        }

        public static byte[] BrowseFailPacket(ushort ident)
        {
            return Ident(54, ident);
        }

        /// <summary>
        /// Browse item 55 holds the ident, file type, size and the stored content bytes. A file
        /// with null content gets an empty tail.
        /// </summary>
        public static byte[] BrowseItemPacket(ushort ident, SharedFileObject file)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteInt16(ident);
            p.WriteByte(file.type);
            p.WriteInt32(file.size);
            p.WriteBytes(file.content ?? new byte[0]);
            return p.ToAresPacket(55);
        }

        /// <summary>
        /// Browse start 56 gives the browse ident and the number of items as two 16-bit values.
        /// </summary>
        public static byte[] BrowseStartPacket(ushort ident, ushort count)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteInt16(ident);
            p.WriteInt16(count);
            return p.ToAresPacket(56);
        }

        // data holds whole frames; they go out zlib-compressed in one packet 80.
        public static byte[] CompressPacket(byte[] data)
        {
            AresDataPacket p = new AresDataPacket();
            // The joined frames are compressed as one block, so the receiver has to inflate the
            // whole packet before it can split out the frames.
            p.WriteBytes(ZLib.Zlib.Compress(data));
            return p.ToAresPacket(80);
        }

        /// <summary>
        /// Packet 221 holds the sender's name, the emote shortcut, its size byte and its image
        /// bytes, with null replaced by an empty array.
        /// </summary>
        public static byte[] CustomEmoteItem(UserObject userobj, CustomEmoteItem emote)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteString(userobj.name);
            p.WriteString(emote.shortcut);
            p.WriteByte(emote.size);
            p.WriteBytes(emote.image ?? new byte[0]);
            return p.ToAresPacket(221);
        }

        public static byte[] EmoteTextPacket(string name, string text)
        {
            return NameText(11, name, text);
        }

        // userobj.font holds the payload of the client's font packet.
        public static byte[] Font(UserObject userobj)
        {
            return NameData(204, userobj.name, userobj.font);
        }

        public static byte[] IgnoringYouPacket(string name)
        {
            return Text(26, name);
        }

        public static byte[] JoinPacket(UserObject userobj)
        {
            return UserItem(20, userobj, false);
        }

        /// <summary>
        /// With link set to true, UserItem also writes the client version. The one-argument
        /// overload is the client form.
        /// </summary>
        public static byte[] JoinPacket(UserObject userobj, bool link)
        {
            return UserItem(20, userobj, link);
        }

        // 0x78: an admin here asks the linked room to run a command on one of its users
        public static byte[] LinkAdminCommand(string admin_name, string target, string command, string args)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteString(admin_name);
            p.WriteString(target);
            p.WriteString(command);
            // The args string is the last field, so it is the only one written with false.
            p.WriteString(args, false);
            return p.ToAresPacket(0x78);
        }

        public static byte[] LinkAdminDisabled(string admin_name)
        {
            return Text(0x79, admin_name);
        }

        /// <summary>
        /// The body of 0x67 is a complete framed packet 44, so the inner packet keeps its own id
        /// and header when the linked room receives it.
        /// </summary>
        public static byte[] LinkAnnouncePacket(string text)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteBytes(AnnoucePacket(text));
            return p.ToAresPacket(0x67);
        }

        /// <summary>
        /// The three LinkBrowse wrappers build the same packet a local requester would get and
        /// route it through LinkDataToTarget to the named requester in the other room.
        /// </summary>
        public static byte[] LinkBrowseEnd(string requester, ushort ident)
        {
            return LinkDataToTarget(requester, BrowseEndPacket(ident));
        }

        public static byte[] LinkBrowseError(string requester, ushort ident)
        {
            return LinkDataToTarget(requester, BrowseFailPacket(ident));
        }

        // Read back by the linked room's case 52: 80 in the third field asks for compressed items.
        public static byte[] LinkBrowseRequest(UserObject requester, LinkedUserObject target, ushort ident, byte mime)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteString(requester.name);
            p.WriteInt16(ident);
            // For example, a requester with supports_compression set writes 80, and any other
            // requester writes 0.
            p.WriteByte(requester.supports_compression ? (byte)80 : (byte)0);
            p.WriteByte(mime);
            p.WriteString(target.name, false);
            return p.ToAresPacket(52);
        }

        public static byte[] LinkBrowseStart(string requester, ushort ident, ushort count)
        {
            return LinkDataToTarget(requester, BrowseStartPacket(ident, count));
        }

        public static byte[] LinkChangedJoinPacket(UserObject userobj)
        {
            return JoinPacket(userobj, true);
        }

        /// <summary>
        /// Packet 0x68 holds the target user's name followed by a complete framed client packet as
        /// raw bytes.
        /// </summary>
        public static byte[] LinkDataToTarget(string target, byte[] data)
        {
            return NameData(0x68, target, data);
        }

        /// <summary>
        /// Packet 0x66 carries only the single error byte.
        /// </summary>
        public static byte[] LinkErrorPacket(byte error)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteByte(error);
            return p.ToAresPacket(0x66);
        }

        /// <summary>
        /// Uses the LinkedUserItem layout, which has no client version and sends the admin flag
        /// where local users send Level.
        /// </summary>
        public static byte[] LinkJoinPacket(LinkedUserObject userobj)
        {
            return LinkedUserItem(20, userobj);
        }

        // The link login (0x64) of a dialling room and the acceptance (0x71) that answers it: this room's
        // port, the link protocol version, its room-0 user count and its name, as ProcessLinkPacket reads 0x71.
        public static byte[] LinkLoginPacket(byte id)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteInt16(CoreSettings.room_port);
            p.WriteInt16(Ares.ServerComponents.LinkClient.protocol_version);
            p.WriteInt16(UserPool.UserCountForLinking());
            p.WriteString(CoreSettings.room_name, false);
            return p.ToAresPacket(id);
        }

        /// <summary>
        /// Produces the same bytes as PartPacket, but takes a bare name for users who have no
        /// UserObject here.
        /// </summary>
        public static byte[] LinkPartPacket(string name)
        {
            return Text(22, name);
        }

        /// <summary>
        /// Packet 0x6b with an empty body.
        /// </summary>
        public static byte[] LinkPongPacket()
        {
            return new AresDataPacket().ToAresPacket(0x6b);
        }

        /// <summary>
        /// Produces exactly the same bytes as UpdatePacket(UserObject).
        /// </summary>
        public static byte[] LinkUpdatePacket(UserObject userobj)
        {
            return UpdatePacket(userobj);
        }

        public static byte[] LinkUserListItemPacket(LinkedUserObject userobj)
        {
            return LinkedUserItem(30, userobj);
        }

        public static byte[] OfflinePacket(string name)
        {
            return Text(27, name);
        }

        /// <summary>
        /// Packet 75 holds 1 for an admin and 0 otherwise, then a fixed 0 byte.
        /// </summary>
        public static byte[] OpChangePacket(UserObject userobj)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteByte(userobj.admin ? (byte)1 : (byte)0);
            p.WriteByte(0);
            return p.ToAresPacket(75);
        }

        public static byte[] PartPacket(UserObject userobj)
        {
            return Text(22, userobj.name);
        }

        public static byte[] PersonalMessageBotPacket()
        {
            return NameText(13, CoreSettings.room_bot, server_version);
        }

        public static byte[] PersonalMessagePacket(LinkedUserObject userobj)
        {
            return NameText(13, userobj.name, userobj.personal_message);
        }

        public static byte[] PersonalMessagePacket(UserObject userobj, string text)
        {
            return NameText(13, userobj.name, text);
        }

        public static byte[] PMPacket(string name, string text)
        {
            return NameText(25, name, text);
        }

        public static byte[] PublicTextPacket(string name, string text)
        {
            return NameText(10, name, text);
        }

        /// <summary>
        /// Redirect 6 holds the external IP, port, local IP and channel name, then a notice built
        /// from the name. A channel named Lobby, for example, ends the packet with "You are being
        /// redirected to Lobby".
        /// </summary>
        public static byte[] RedirectPacket(ChannelListItem channel)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteIP(channel.externalIp);
            p.WriteInt16(channel.port);
            p.WriteIP(channel.localIp);
            p.WriteString(channel.name);
            p.WriteString("You are being redirected to " + channel.name, false);
            return p.ToAresPacket(6);
        }

        public static byte[] SearchEndPacket(ushort ident)
        {
            return Ident(62, ident);
        }

        /// <summary>
        /// Unlike browse item 55, search item 61 also carries the owner's name and addresses, so
        /// the searcher learns whose file it is.
        /// </summary>
        public static byte[] SearchItemPacket(ushort ident, UserObject owner, SharedFileObject file)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteInt16(ident);
            p.WriteByte(file.type);
            p.WriteInt32(file.size);
            p.WriteString(owner.name);
            p.WriteIP(owner.physical_ip);
            p.WriteInt16(owner.dc_port);
            p.WriteIP(owner.node_ip);
            p.WriteInt16(owner.node_port);
            p.WriteBytes(file.content ?? new byte[0]);
            return p.ToAresPacket(61);
        }

        // Features: 1 private messages, 2 shared files, 4 compression, 8 voice clips; then the
        // language, 10 for English.
        public static byte[] ServerVersionPacket(UserObject userobj)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteString(server_version);
            // Bits 1 and 2 are always set. Compression support with can_vc off gives 3|4 = 7, both
            // on gives 15, and neither gives 3.
            p.WriteByte((byte)(3 | (userobj.supports_compression ? 4 : 0) | (CoreSettings.can_vc ? 8 : 0)));
            p.WriteByte(10);
            return p.ToAresPacket(92);
        }

        public static byte[] SupportsCustomEmotes()
        {
            return new AresDataPacket().ToAresPacket(220);
        }

        /// <summary>
        /// Packet 250 holds two identical bytes, both 1 when can_vc is on and both 0 when it is
        /// off.
        /// </summary>
        public static byte[] SupportsVoiceClips()
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteByte(CoreSettings.can_vc ? (byte)1 : (byte)0);
            p.WriteByte(CoreSettings.can_vc ? (byte)1 : (byte)0);
            return p.ToAresPacket(250);
        }

        public static byte[] TopicFirstPacket(string topic)
        {
            return Text(32, topic);
        }

        // Read back by the linked room's case 5: name, 13 bytes, level.
        public static byte[] UpdatePacket(LinkedUserObject userobj)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteString(userobj.name);
            p.WriteInt16(userobj.file_count);
            p.WriteByte(0);
            p.WriteIP(userobj.external_ip);
            p.WriteInt16(userobj.dc_port);
            p.WriteIP(userobj.node_ip);
            // A linked user carries only an admin flag, so this byte is 1 or 0 and never a level
            // taken from Level.
            p.WriteByte(userobj.admin ? (byte)1 : (byte)0);
            return p.ToAresPacket(5);
        }

        /// <summary>
        /// Unlike UserItem, the update carries no node port, and the level comes from Level.
        /// </summary>
        public static byte[] UpdatePacket(UserObject userobj)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteString(userobj.name);
            p.WriteInt16(userobj.files);
            p.WriteByte(0);
            p.WriteIP(userobj.physical_ip);
            p.WriteInt16(userobj.dc_port);
            p.WriteIP(userobj.node_ip);
            p.WriteByte(Level(userobj));
            return p.ToAresPacket(5);
        }

        public static byte[] UrlPacket()
        {
            return UrlPacket(UrlTag.Tag, UrlTag.Url);
        }

        /// <summary>
        /// The url is written before the title, in the reverse of the parameter order, and the
        /// title ends the packet.
        /// </summary>
        public static byte[] UrlPacket(string title, string url)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteString(url);
            p.WriteString(title, false);
            return p.ToAresPacket(82);
        }

        /// <summary>
        /// A user-list item 30 for the bot that follows UserItem's field order: 1 file, zero line
        /// type, IPAddress.Any addresses, zero ports, the bot name, then browse 1 and level 3. The
        /// packet stops after the level, so it has no age, sex, country or region.
        /// </summary>
        public static byte[] UserListBotPacket()
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteInt16(1);
            p.WriteInt32(0);
            p.WriteIP(IPAddress.Any);
            p.WriteInt16(0);
            p.WriteIP(IPAddress.Any);
            p.WriteInt16(0);
            p.WriteByte(0);
            p.WriteString(CoreSettings.room_bot);
            p.WriteIP(IPAddress.Any);
            p.WriteByte(1);
            p.WriteByte(3);
            return p.ToAresPacket(30);
        }

        /// <summary>
        /// End of the user list, packet 35 with a single 0 byte.
        /// </summary>
        public static byte[] UserListEndPacket()
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteByte(0);
            return p.ToAresPacket(35);
        }

        public static byte[] UserListItemPacket(UserObject userobj)
        {
            return UserItem(30, userobj, false);
        }

        public static byte[] UserListItemPacket(UserObject userobj, bool link)
        {
            return UserItem(30, userobj, link);
        }

        /// <summary>
        /// Packet 251 holds the name, then the voice_chat and voice_private_chat flags, each as 1
        /// or 0.
        /// </summary>
        public static byte[] VoiceChatUserSupport(UserObject userobj)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteString(userobj.name);
            p.WriteByte(userobj.voice_chat ? (byte)1 : (byte)0);
            p.WriteByte(userobj.voice_private_chat ? (byte)1 : (byte)0);
            return p.ToAresPacket(251);
        }

        private static byte[] Ident(byte id, ushort ident)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteInt16(ident);
            return p.ToAresPacket(id);
        }

        /// <summary>
        /// A null data argument gives an empty tail, so callers can pass a missing avatar or font
        /// without checking it first.
        /// </summary>
        private static byte[] NameData(byte id, string name, byte[] data)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteString(name);
            p.WriteBytes(data ?? new byte[0]);
            return p.ToAresPacket(id);
        }

        private static byte[] NameText(byte id, string name, string text)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteString(name);
            p.WriteString(text, false);
            return p.ToAresPacket(id);
        }

        /// <summary>
        /// The text is written as the packet's only field, and therefore as its last.
        /// </summary>
        private static byte[] Text(byte id, string text)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteString(text, false);
            return p.ToAresPacket(id);
        }

        // Admins show with their level, at least 1; everyone else with 0.
        private static byte Level(UserObject userobj)
        {
            // For example, an admin with level 0 shows 1, an admin with level 3 shows 3, and a
            // non-admin with level 3 shows 0.
            return userobj.admin ? Math.Max((byte)1, userobj.level) : (byte)0;
        }

        // Join (20) and user-list item (30). A linked room also gets the client version, which
        // its ProcessLinkPacket reads between the level and the age.
        private static byte[] UserItem(byte id, UserObject userobj, bool link)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteInt16(userobj.files);
            p.WriteInt32(userobj.line_type);
            p.WriteIP(userobj.physical_ip);
            p.WriteInt16(userobj.dc_port);
            p.WriteIP(userobj.node_ip);
            p.WriteInt16(userobj.node_port);
            // A fixed 0 byte between the node port and the name. LinkedUserItem writes the same
            // byte.
            p.WriteByte(0);
            p.WriteString(userobj.name);
            p.WriteIP(userobj.local_ip);
            p.WriteByte(userobj.browse ? (byte)1 : (byte)0);
            p.WriteByte(Level(userobj));
            if (link)
                p.WriteString(userobj.version);
            p.WriteByte(userobj.age);
            p.WriteByte(userobj.sex);
            p.WriteByte(userobj.country);
            p.WriteString(userobj.region, false);
            return p.ToAresPacket(id);
        }

        /// <summary>
        /// Uses the same layout as UserItem without the version field. It takes file_count,
        /// external_ip and location in place of files, physical_ip and country, and writes the
        /// admin flag where UserItem writes Level.
        /// </summary>
        private static byte[] LinkedUserItem(byte id, LinkedUserObject userobj)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteInt16(userobj.file_count);
            p.WriteInt32(userobj.line_type);
            p.WriteIP(userobj.external_ip);
            p.WriteInt16(userobj.dc_port);
            p.WriteIP(userobj.node_ip);
            p.WriteInt16(userobj.node_port);
            p.WriteByte(0);
            p.WriteString(userobj.name);
            p.WriteIP(userobj.local_ip);
            p.WriteByte(userobj.browse ? (byte)1 : (byte)0);
            p.WriteByte(userobj.admin ? (byte)1 : (byte)0);
            p.WriteByte(userobj.age);
            p.WriteByte(userobj.sex);
            p.WriteByte(userobj.location);
            p.WriteString(userobj.region, false);
            return p.ToAresPacket(id);
        }
    }
}
