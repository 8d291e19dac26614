/*
 * Takes each packet a client sends and acts on it. ProcessReceivedPacket stamps activity, routes
 * logins and inbound link logins, and drops other packets from clients not logged in. It also
 * applies a flood limit per value of time_now and unpacks compressed packets into frames.
 * ProcessClientPacket then switches on the id to update the user's state and relay to the vroom, a
 * target, the admins or the link. OnLogin reads the login fields, runs the join refusals in order,
 * makes the room's own addresses host and starts a reverse DNS lookup. OnTimer and the avatar case
 * share avatar_count.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using Ares.ServerComponents;

namespace cb0tServer
{
    public partial class ServerCore
    {
        // Users with ipsend on get the addresses of each user who joins, as SendUserIPSend lists them.
        private void IPSend(UserObject userobj)
        {
            // The new user's name, public address, local address and dc_port go as one room-bot PM
            // to every logged-in user with ipsend set.
            foreach (UserObject user in UserPool.Users)
                if (user.IsSet() && user.logged_in && user.ipsend)
                    user.SendOutboundPacket(ServerOutboundPackets.PMPacket(CoreSettings.room_bot,
                        "IPSEND: " + userobj.name + " " + userobj.physical_ip.ToString() + " " + userobj.local_ip.ToString() + " " + userobj.dc_port));
        }

        private void OnDnsAfter(UserObject userobj)
        {
            // Only admins are told the resolved host name, after the user's address.
            UserPool.BroadcastToAdmins(ServerOutboundPackets.AnnoucePacket("\x0003" + "14" + userobj.name + " [" + userobj.physical_ip.ToString() + "] is " + userobj.dns_value));
        }

        // every 30 seconds
        private void OnTimer()
        {
            // Two avatars per period are allowed; an avatar_count of 10 or more keeps avatars off.
            foreach (UserObject user in UserPool.Users)
                if (user.IsSet() && user.avatar_count < 10)
                    user.avatar_count = 0;
        }

        private void ProcessReceivedPacket(UserObject client, byte id, AresDataPacket packet)
        {
            // Stamped for every packet, before the login check and the flood check, so even a
            // dropped packet counts as activity.
            client.last_update_time = this.time_now;

            // A login packet goes straight to OnLogin, with no flood check.
            if (id == 2)
            {
                this.OnLogin(client, packet);
                return;
            }

            // Id 0x64 means a link login only before login; after login it goes to the normal
            // dispatch.
            if (id == 0x64 && !client.logged_in) // the link login of a room dialling this one
            {
                this.OnLinkLogin(client, packet);
                return;
            }

            if (!client.logged_in)
                return;

            if (!client.antiflood)
            {
                // The count restarts whenever time_now has moved on, so the limit is packets per
                // value of time_now. With flood_limit 20, the 21st packet at the same time_now
                // floods the client.
                if (client.flood_time != this.time_now)
                {
                    client.flood_time = this.time_now;
                    client.flood_count = 0;
                }

                // A flooding client is parted at once and its packet is not processed.
                if (++client.flood_count > CoreSettings.flood_limit)
                {
                    this.OnFlood(client, "packet " + id);
                    this.OnPart(client);
                    Stats.UsersParted++;
                    return;
                }
            }

            // The flood check counts a compressed packet once, however many frames it carries.
            if (id != 80)
            {
                this.ProcessClientPacket(client, id, packet);
                return;
            }

            // A compressed packet holds whole frames; each is handled as if it came alone.
            packet = new AresDataPacket(ZLib.Zlib.Decompress(packet.ReadBytes(), true));

            // Each frame is a two-byte payload length, an id byte and the payload, and the length
            // does not include the id. The loop stops when fewer than three bytes remain or a
            // frame has disconnected the client. Frames go straight to ProcessClientPacket, where
            // no login or compressed case exists.
            while (packet.Remaining() > 2 && client.IsSet())
            {
                ushort len = packet.ReadInt16();
                byte inner_id = packet.ReadByte();
                this.ProcessClientPacket(client, inner_id, new AresDataPacket(packet.ReadBytes(len)));
            }
        }

        private void ProcessClientPacket(UserObject client, byte id, AresDataPacket packet)
        {
            switch (id)
            {
                case 9: // avatar
                    // The counter rises only while avatars are on. The third and later avatars in
                    // a timer period are dropped until OnTimer resets the count.
                    if (!CoreSettings.avatars || ++client.avatar_count > 2)
                        break;

                    client.avatar = packet.ReadBytes();
                    UserPool.Broadcast(client.vroom, ServerOutboundPackets.AvatarPacket(client));

                    // Only a user in vroom 0 has the change sent over the link.
                    if (client.vroom == 0 && this.link_client.IsLinking())
                        this.link_client.SendOutboundPacket(ServerOutboundPackets.AvatarPacket(client));
                    break;

                case 10: // public text
                    {
                        string text = packet.ReadString();
                        // OnTextBefore returns the text to show; an empty string means nothing is
                        // shown.
                        string shown = this.OnTextBefore(client, text);

                        if (shown.Length > 0)
                            this.OnTextAfter(client, shown);

                        // The command check uses the text as received, so a command runs even when
                        // the filter hid the text, and it runs after any display.
                        if (text.StartsWith("#") || text.StartsWith("/"))
                            this.OnCommand(client, text.Substring(1), true);
                        break;
                    }

                case 11: // emote
                    {
                        string text = this.OnEmoteBefore(client, packet.ReadString());

                        if (text.Length > 0)
                            this.OnEmoteAfter(client, text);
                        break;
                    }

                case 13: // personal message; an admin-set message stays
                    // Personal messages are also gated by the avatars setting.
                    if (!CoreSettings.avatars || PMessages.IsAdminMsg(client) != null)
                        break;

                    client.user_message = packet.ReadString();
                    UserPool.Broadcast(client.vroom, ServerOutboundPackets.PersonalMessagePacket(client, client.user_message));

                    if (client.vroom == 0 && this.link_client.IsLinking())
                        this.link_client.SendOutboundPacket(ServerOutboundPackets.PersonalMessagePacket(client, client.user_message));
                    break;

                case 25: // private message
                    {
                        string name = packet.ReadString();
                        string text = packet.ReadString();

                        // A PM to the room bot is a command, with the # or / prefix optional here;
                        // in_main is false for it.
                        if (name == CoreSettings.room_bot)
                        {
                            this.OnCommand(client, text.StartsWith("#") || text.StartsWith("/") ? text.Substring(1) : text, false);
                            break;
                        }

                        if (!this.OnPMFilter(client, text))
                            break;

                        // Local users are looked up first, then users of the linked room. A name
                        // found in neither gets an offline notice.
                        UserObject target = UserPool.GetUserByName(name);

                        if (target != null)
                        {
                            // If the target's name is in pm_block or the target ignores the
                            // sender, the sender gets an ignoring notice instead of delivery.
                            if (Settings.pm_block.Contains(target.name) || target.ignores.Contains(client.name))
                                client.SendOutboundPacket(ServerOutboundPackets.IgnoringYouPacket(target.name));
                            else
                                target.SendOutboundPacket(ServerOutboundPackets.PMPacket(client.name, text));
                        }
                        else if (this.link_client.IsLinking() && this.link_client.GetUser(name) != null)
                            this.link_client.SendOutboundPacket(ServerOutboundPackets.LinkDataToTarget(name, ServerOutboundPackets.PMPacket(client.name, text)));
                        else
                            client.SendOutboundPacket(ServerOutboundPackets.OfflinePacket(name));
                        break;
                    }

                case 45: // ignore (1) or unignore (0) a name
                    {
                        // A first byte of 1 ignores and any other value unignores. Adding skips a
                        // name already in the list.
                        bool ignore = packet.ReadByte() == 1;
                        string name = packet.ReadString();

                        if (!ignore)
                            client.ignores.Remove(name);
                        else if (!client.ignores.Contains(name))
                            client.ignores.Add(name);
                        break;
                    }

                case 50: // share a file; types the room refuses are dropped
                    {
                        SharedFileObject file = FileBrowseHelpers.CreateFileObject(packet);

                        if (file == null)
                            break;

                        // The file is kept before the filter runs, and OnFileReceived is called
                        // only while the filter is on.
                        client.AddFile(file);

                        if (Settings.sharefiles)
                            UserPool.BroadcastToAdmins(ServerOutboundPackets.AnnoucePacket("\x0003" + "14" + client.name + " is sharing " + file.name));

                        if (Settings.filter)
                            this.OnFileReceived(client, file);
                        break;
                    }

                case 51: // unshare a file, sent as it was shared
                    {
                        // Parsed the same way as a share, so RemoveFile gets an object built
                        // alike.
                        SharedFileObject file = FileBrowseHelpers.CreateFileObject(packet);

                        if (file != null)
                            client.RemoveFile(file);
                        break;
                    }

                case 52: // browse
                    FileBrowseHelpers.ProcessBrowseRequest(this.link_client, client, packet);
                    break;

                case 60: // search
                    FileBrowseHelpers.ProcessSearchRequest(client, packet);
                    break;

                case 70: // supernodes
                    {
                        byte[] nodes = UserPool.GetSuperNodes();

                        // Sent only when the pool has nodes, as the node bytes with no strings.
                        if (nodes != null)
                            client.SendOutboundPacket(RelayPacket(70, nodes));
                        break;
                    }

                case 74: // command
                    this.OnCommand(client, packet.ReadString(), true);
                    break;

                case 200: // custom data for one user: ident, target, data
                    {
                        // Any 200 or 201 marks the sender as a custom client, even if no target is
                        // found.
                        client.custom_client = true;
                        string ident = packet.ReadString();
                        UserObject target = UserPool.GetUserByName(packet.ReadString());

                        // Relayed as id 200 with the ident, then the sender's name, then the data.
                        if (target != null)
                            target.SendOutboundPacket(RelayPacket(200, packet.ReadBytes(), ident, client.name));
                        break;
                    }

                case 201: // custom data for all custom clients: ident, data
                    {
                        client.custom_client = true;
                        string ident = packet.ReadString();
                        // Sent out as id 200 too, so receivers get one format for both kinds.
                        UserPool.BroadcastCustomData(client, RelayPacket(200, packet.ReadBytes(), ident, client.name));
                        break;
                    }

                case 204: // font, kept as sent
                    client.font = packet.ReadBytes();
                    UserPool.Broadcast(client.vroom, ServerOutboundPackets.Font(client));
                    break;

                case 206: // custom tags
                    // Every remaining string is appended; tags from earlier packets stay.
                    while (packet.Remaining() > 0)
                        client.custom_tags.Add(packet.ReadString());
                    break;

                case 220: // the answer to the room's custom emoticon support packet
                    if (!CoreSettings.supports_custom_emoticons)
                        break;

                    // Until this flag is set, packets 221 and 222 from the client are ignored.
                    client.supports_custom_emotes = true;
                    UserPool.SendCustomEmotes(client);
                    break;

                case 221: // custom emoticon added: shortcut, size, image
                    {
                        if (!client.supports_custom_emotes)
                            break;

                        // Read in order as shortcut string, size byte and image bytes. The emote
                        // is kept on the user and sent to custom-emote clients in the same vroom.
                        CustomEmoteItem emote = new CustomEmoteItem(packet.ReadString(), packet.ReadByte(), packet.ReadBytes());
                        client.custom_emotes.Add(emote);
                        UserPool.BroadcastToVroomCustomEmotes(client.vroom, ServerOutboundPackets.CustomEmoteItem(client, emote));
                        break;
                    }

                case 222: // custom emoticon deleted: shortcut
                    {
                        if (!client.supports_custom_emotes)
                            break;

                        string shortcut = packet.ReadString();
                        client.custom_emotes.RemoveAll(x => x.shortcut == shortcut);
                        // The deletion notice carries no data, only the sender's name and then the
                        // shortcut.
                        UserPool.BroadcastCustomEmoticon(client, RelayPacket(222, new byte[0], client.name, shortcut));
                        break;
                    }

                case 250: // voice clips taken: public, private
                    if (!CoreSettings.can_vc)
                        break;

                    client.voice_chat = packet.ReadByte() == 1;
                    client.voice_private_chat = packet.ReadByte() == 1;
                    UserPool.Broadcast(client.vroom, ServerOutboundPackets.VoiceChatUserSupport(client));
                    break;

                case 251: // public voice clip, first part and chunks; the room sends them on one id higher
                case 253:
                    // The relay id is one higher: 251 goes out as 252 and 253 as 254, with the
                    // sender's name before the clip bytes.
                    if (CoreSettings.can_vc)
                        UserPool.BroadcastVoiceClip(client, RelayPacket((byte)(id + 1), packet.ReadBytes(), client.name));
                    break;

                case 252: // private voice clip: target, then as public
                case 254:
                    {
                        if (!CoreSettings.can_vc)
                            break;

                        UserObject target = UserPool.GetUserByName(packet.ReadString());

                        // A private clip is delivered only if the target takes private clips and
                        // is not ignoring the sender; 252 leaves as 253 and 254 as 255.
                        if (target != null && target.voice_private_chat && !target.voice_chat_ignores.Contains(client.name))
                            target.SendOutboundPacket(RelayPacket((byte)(id + 1), packet.ReadBytes(), client.name));
                        break;
                    }

                case 255: // voice clips of a name ignored, or heard again
                    {
                        string name = packet.ReadString();

                        // Remove returns false for a name not in the list, which is then added, so
                        // each packet toggles the name.
                        if (!client.voice_chat_ignores.Remove(name))
                            client.voice_chat_ignores.Add(name);
                        break;
                    }
            }
        }

        // The strings, each ended by a 0 byte, then the data.
        private static byte[] RelayPacket(byte id, byte[] data, params string[] fields)
        {
            AresDataPacket p = new AresDataPacket();

            // Strings are written in the order passed; with no strings the body is the data alone.
            foreach (string field in fields)
                p.WriteString(field);

            p.WriteBytes(data);
            return p.ToAresPacket(id);
        }

        // The Ares login, read in its field order, then the join checks in order.
        private void OnLogin(UserObject userobj, AresDataPacket packet)
        {
            userobj.guid = packet.ReadGuid();
            userobj.files = packet.ReadInt16();
            packet.SkipByte(); // encryption
            userobj.dc_port = packet.ReadInt16();
            userobj.node_ip = packet.ReadIP();
            userobj.node_port = packet.ReadInt16();
            userobj.line_type = packet.ReadInt32();
            userobj.orgName = packet.ReadString();
            userobj.version = packet.ReadString();
            userobj.local_ip = packet.ReadIP();
            packet.SkipBytes(4); // the external address the client believes it has
            // Bit value 2 of the features byte is browse and 4 is compression: 6 sets both, and 4
            // sets only compression.
            byte features = packet.ReadByte();
            userobj.browse = (features & 2) == 2;
            userobj.supports_compression = (features & 4) == 4;
            packet.SkipBytes(3); // uploads, upload slots, queued

            // Age, sex, country and region are read only when more than two bytes remain;
            // otherwise they keep their values.
            if (packet.Remaining() > 2)
            {
                userobj.age = packet.ReadByte();
                userobj.sex = packet.ReadByte();
                userobj.country = packet.ReadByte();
                userobj.region = packet.ReadString();
            }

            userobj.name = NameHelpers.FormatJoiningName(userobj);

            string refusal = null;

            // The first matching refusal wins, in this order, and a tor exit is also reported to
            // the admin log.
            if (Bans.IsBanned(userobj))
                refusal = "you are banned";
            else if (RangeBans.IsBanned(userobj))
                refusal = "your address is banned";
            else if (this.tor.IsExit(userobj.physical_ip))
            {
                AdminLog.ReportProxy(userobj);
                refusal = "tor is not allowed";
            }
            else if (UserPool.ClientCount(userobj) >= CoreSettings.clients_per_ip)
                refusal = "too many clients from your address";
            else if (Settings.filter && !this.OnJoinFilterBefore(userobj))
                refusal = "refused by the join filter";
            else if (Settings.anon && userobj.name.StartsWith("anon "))
                refusal = "a name is needed";

            // A ghost is sought only once every other check has passed. It is disconnected and
            // parted before the name check, so its name can no longer block the new login.
            if (refusal == null)
            {
                UserObject ghost = UserPool.FindGhost(userobj);

                if (ghost != null)
                {
                    ghost.Disconnect();
                    this.OnPart(ghost);
                    Stats.UsersParted++;
                }

                if (UserPool.NameExists(userobj, userobj.name))
                    refusal = "your name is in use";
            }

            if (refusal != null)
            {
                userobj.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket("\x0003" + "04join refused: " + refusal));
                userobj.Disconnect();
                return;
            }

            IPAddress ip = userobj.physical_ip;

            if (ip.Equals(IPAddress.Loopback) || ip.Equals(CoreSettings.room_external_ip) || ip.Equals(CoreSettings.additional_host))
            {
                userobj.host = true;
                userobj.admin = true;
                userobj.level = 5;
            }

            // 127.x is this machine, which needs no lookup.
            if (IPAddress.IsLoopback(ip))
                userobj.dns_value = "localhost";
            else
                Dns.BeginGetHostEntry(ip, result =>
                {
                    // The lookup completes in a callback that may run after OnJoin; any failure is
                    // swallowed and dns_value keeps its value.
                    try { userobj.dns_value = Dns.EndGetHostEntry(result).HostName; }
                    catch { }
                }, null);

            Stats.JoinedUsers++;
            this.OnJoin(userobj);
        }
    }
}
