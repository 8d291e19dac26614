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
    }
}
