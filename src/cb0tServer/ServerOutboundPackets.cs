using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class ServerOutboundPackets
    {
        public static byte[] AckPacket(UserObject userobj) { return null; }
        public static byte[] AnnoucePacket(string text) { return null; }
        public static byte[] AvatarBotPacket() { return null; }
        public static byte[] AvatarPacket(LinkedUserObject userobj) { return null; }
        public static byte[] AvatarPacket(UserObject userobj) { return null; }
        public static byte[] BrowseBotFile(SharedFileObject file) { return null; }
        public static byte[] BrowseEndPacket(ushort ident) { return null; }
        public static byte[] BrowseFailPacket(ushort ident) { return null; }
        public static byte[] BrowseItemPacket(ushort ident, SharedFileObject file) { return null; }
        public static byte[] BrowseStartPacket(ushort ident, ushort count) { return null; }
        public static byte[] CompressPacket(byte[] data) { return null; }
        public static byte[] CustomEmoteItem(UserObject userobj, CustomEmoteItem emote) { return null; }
        public static byte[] EmoteTextPacket(string name, string text) { return null; }
        public static byte[] Font(UserObject userobj) { return null; }
        public static byte[] JoinPacket(UserObject userobj) { return null; }
        public static byte[] JoinPacket(UserObject userobj, bool link) { return null; }
        public static byte[] LinkAdminDisabled(string admin_name) { return null; }
        public static byte[] LinkAnnouncePacket(string text) { return null; }
        public static byte[] LinkBrowseEnd(string requester, ushort ident) { return null; }
        public static byte[] LinkBrowseError(string requester, ushort ident) { return null; }
        public static byte[] LinkBrowseRequest(UserObject requester, LinkedUserObject target, ushort ident, byte mime) { return null; }
        public static byte[] LinkBrowseStart(string requester, ushort ident, ushort count) { return null; }
        public static byte[] LinkChangedJoinPacket(UserObject userobj) { return null; }
        public static byte[] LinkDataToTarget(string target, byte[] data) { return null; }
        public static byte[] LinkJoinPacket(LinkedUserObject userobj) { return null; }
        public static byte[] LinkPartPacket(string name) { return null; }
        public static byte[] LinkPongPacket() { return null; }
        public static byte[] LinkUpdatePacket(UserObject userobj) { return null; }
        public static byte[] LinkUserListItemPacket(LinkedUserObject userobj) { return null; }
        public static byte[] OpChangePacket(UserObject userobj) { return null; }
        public static byte[] PartPacket(UserObject userobj) { return null; }
        public static byte[] PersonalMessageBotPacket() { return null; }
        public static byte[] PersonalMessagePacket(LinkedUserObject userobj) { return null; }
        public static byte[] PersonalMessagePacket(UserObject userobj, string text) { return null; }
        public static byte[] PMPacket(string name, string text) { return null; }
        public static byte[] PublicTextPacket(string name, string text) { return null; }
        public static byte[] RedirectPacket(ChannelListItem channel) { return null; }
        public static byte[] SearchEndPacket(ushort ident) { return null; }
        public static byte[] SearchItemPacket(ushort ident, UserObject owner, SharedFileObject file) { return null; }
        public static byte[] ServerVersionPacket(UserObject userobj) { return null; }
        public static byte[] SupportsCustomEmotes() { return null; }
        public static byte[] SupportsVoiceClips() { return null; }
        public static byte[] TopicFirstPacket(string topic) { return null; }
        public static byte[] UpdatePacket(LinkedUserObject userobj) { return null; }
        public static byte[] UpdatePacket(UserObject userobj) { return null; }
        public static byte[] UrlPacket() { return null; }
        public static byte[] UrlPacket(string title, string url) { return null; }
        public static byte[] UserListBotPacket() { return null; }
        public static byte[] UserListEndPacket() { return null; }
        public static byte[] UserListItemPacket(UserObject userobj) { return null; }
        public static byte[] UserListItemPacket(UserObject userobj, bool link) { return null; }
        public static byte[] VoiceChatUserSupport(UserObject userobj) { return null; }

        // 0x78: an admin here asks the linked room to run a command on one of its users
        public static byte[] LinkAdminCommand(string admin_name, string target, string command, string args)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteString(admin_name);
            p.WriteString(target);
            p.WriteString(command);
            p.WriteString(args, false);
            return p.ToAresPacket(0x78);
        }

        public static byte[] LinkErrorPacket(byte error)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteByte(error);
            return p.ToAresPacket(0x66);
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
    }
}
