/*
 * Runs the room server's filtering and room-link logic, plus its start and stop controls. The
 * file, PM and join filters each fetch a list of FilterItem rules and test them in list order.
 * They match against a user's file name, stripped PM text, name, IP, port or client version, and
 * then kick, ban, refuse, rename, move, redirect or flag the user. ProcessLinkPacket decodes each
 * packet from a linked room by its id, keeps link_client's roster of linked users in step, and
 * relays chat, avatars, browse results and admin commands to local users, SCAS sessions and logs.
 * Init starts the Work loop on its own thread, and Kill raises terminate before closing listeners,
 * sessions, the web server, the link and the UDP socket.
 */
namespace cb0tServer
{
    using Ares.CommonObjects;
    using Ares.PacketHandlers;
    using Ares.Protocols;
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using ZLib;

    public partial class ServerCore
    {
        /// <summary>
        /// Web server driven by StartHttp and StopHttp; Kill stops it only when it is not null.
        /// </summary>
        private WebServer website;
        private RejectionType rejection_type;
        /// <summary>
        /// Listeners for the main client port and the SCAS port; Kill stops both inside a single
        /// try block.
        /// </summary>
        private TcpListener main_socket, scas_socket;
        /// <summary>
        /// Kill closes this and sets it to null, so a second Kill skips the close.
        /// </summary>
        private UdpClient udp_listener;
        private IPEndPoint udp_ep;
        /// <summary>
        /// Thread running Work, created and started by Init.
        /// </summary>
        private Thread main_thread;
        /// <summary>
        /// Set by Kill before anything else is shut down.
        /// </summary>
        private bool terminate;
        private bool udp_got_servers;
        private bool udp_firewall_check_complete;
        private bool udp_firewall_is_testing;
        private int udp_firewall_test_start_time;
        private int udp_firewall_index_check;
        /// <summary>
        /// Stamp copied into link_client.last_update_received_time when a 0x6b link packet arrives.
        /// </summary>
        private int time_now;
        private int ackinfo_hits;
        private int sendinfo_hits;
        private int ips_ack_hits;
        private bool received_external_ip;
        /// <summary>
        /// Static, so one setting is shared by every ServerCore instance.
        /// </summary>
        public static UDPSortMethodOptions UDPSortMethod;
        /// <summary>
        /// Cleared by Kill as its last step.
        /// </summary>
        private bool QuizOn;
        private int QuizState;
        private int QuizTick;
        private int QuizPosition;
        private int QuizAnswerCount;
        private bool filter_added;
        private int dyn_url_position;

        /// <summary>
        /// Tests one file a user shares against the file filters. A filter matches when its trigger
        /// occurs anywhere in the file name, ignoring case. Filters run in list order and several
        /// may act on one file, while a kill or ban ends the scan at once. Inside the switch,
        /// continue moves to the next filter and break only leaves the switch, so both go on to the
        /// next filter.
        /// </summary>
        private void OnFileReceived(UserObject userobj, SharedFileObject file)
        {
            FilterItem[] fi = FileFilters.GetFilters();
            // No filter list means there is nothing to check.
            if (fi == null)
                return;
            foreach (FilterItem item in fi)
            {
                // Ends the scan once the user is no longer logged in, so no further filter acts on
                // a departed user.
                if (!userobj.logged_in)
                    break;
                
                // IndexOf gives -1 when the trigger is absent. Both sides are upper-cased first,
                // so a trigger "mp3" matches "Song.MP3".
                if (file.name.ToUpper().IndexOf(item.trigger.ToUpper()) <= -1)
                    continue;
                switch (item.type)
                {
                    case "kill":
                        // Admins, hosts and files whose type is 1 are exempt; the scan then moves
                        // to the next filter instead of kicking.
                        if ((userobj.admin || userobj.host) || (file.type == 1))
                            continue;
                        // Room-wide notice from template 43, with +n replaced by the user name and
                        // +f by the file name.
                        UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket(StringTemplate.GetString(43).Replace("+n", userobj.name).Replace("+f", file.name)));
                        // The user is disconnected and parted before the counters and admin log
                        // are updated. Returning afterwards keeps later filters from acting on a
                        // user who has already left.
                        userobj.Disconnect();
                        this.OnPart(userobj);
                        Stats.UsersParted++;
                        Stats.KickedUsers++;
                        AdminLog.WriteLine(userobj.name + " was kicked for sharing " + file.name);
                        return;

                    case "ban":
                        // Same exemption as kill.
                        if ((userobj.admin || userobj.host) || (file.type == 1))
                            continue;
                        UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket(StringTemplate.GetString(44).Replace("+n", userobj.name).Replace("+f", file.name)));
                        // Recorded in banstats with the name and physical IP before the ban itself
                        // is added.
                        this.banstats.Add(userobj.name + " [" + userobj.physical_ip.ToString() + "] was banned by the file filter");
                        Bans.AddBan(userobj);
                        userobj.Disconnect();
                        this.OnPart(userobj);
                        Stats.UsersParted++;
                        Stats.BannedUsers++;
                        Stats.KickedUsers++;
                        AdminLog.WriteLine(userobj.name + " was banned for sharing " + file.name);
                        return;

                    case "pm":
                        // Private notice from the room bot, with +f, +n and +ip replaced in the
                        // filter's args.
                        userobj.SendOutboundPacket(
                            ServerOutboundPackets.PMPacket(
                                CoreSettings.room_bot, item.args.Replace("+f", file.name).Replace("+n", userobj.name).Replace("+ip", userobj.physical_ip.ToString())
                                )
                            );
                        // Leaves only the switch, so a pm filter never stops later filters from
                        // running.
                        break;

                    case "announce":
                        // files_checked is shared by announce and clone and caps how often these
                        // two can fire for one user. The increment comes before the test, so with
                        // a counter starting at 0 the twelfth match makes it 12 and is skipped, as
                        // is every later one.
                        userobj.files_checked++;
                        if (userobj.files_checked > 11)
                            continue;
                        // Sent only to users in the sharer's vroom.
                        UserPool.Broadcast(
                            userobj.vroom, ServerOutboundPackets.AnnoucePacket(
                                item.args.Replace("+f", file.name).Replace("+n", userobj.name).Replace("+ip", userobj.physical_ip.ToString())
                                )
                            );
                        break;

                    case "clone":
                        userobj.files_checked++;
                        if (userobj.files_checked > 11)
                            continue;
                        // The text appears as a public message from the sharer, in the sharer's
                        // vroom.
                        UserPool.Broadcast(
                            userobj.vroom, ServerOutboundPackets.PublicTextPacket(
                                userobj.name, item.args.Replace("+f", file.name).Replace("+n", userobj.name).Replace("+ip", userobj.physical_ip.ToString())
                                )
                            );
                        break;
                }
            }
        }

        /// <summary>
        /// Handles one decoded packet from the linked room, dispatching on its id. Each case reads
        /// fields in the exact order the sender wrote them, so changing one read shifts every read
        /// after it. Updates about linked users are broadcast only to vroom 0, and only for users
        /// marked visible.
        /// </summary>
        private void ProcessLinkPacket(byte id, AresDataPacket packet)
        {
            // A packet over 4090 bytes ends the whole link instead of being processed.
            if (packet.GetByteCount() > 4090)
            {
                this.link_client.PartAndDisconnect();
                return;
            }
            switch (id)
            {
                // Admin status update for a linked user. The 13 bytes after the name are skipped,
                // and the next byte marks the user as admin when it is 1 or more. That flag later
                // decides whether the user may send admin commands through id 120.
                case 5:
                    {
                        string name = packet.ReadString();
                        LinkedUserObject linkedUser = this.link_client.GetUser(name);
                        if (linkedUser == null)
                        {
                            break;
                        }
                        packet.SkipBytes(13);
                        linkedUser.admin = packet.ReadByte() >= 1;
                        if (linkedUser.visible)
                        {
                            UserPool.Broadcast(0, ServerOutboundPackets.UpdatePacket(linkedUser));
                        }
                        break;
                    }
                // These ids are accepted and ignored.
                case 6:
                case 7:
                case 8:
                case 12:
                case 0x15:
                case 0x69:
                case 0x6a:
                    {
                        break;
                    }
                // Avatar for a linked user. The counter allows two avatars; the third pushes it
                // past 2, so it is pinned at 10 and the data is dropped. Every later packet
                // increments from 10 and is reset to 10, so this user never gets another avatar
                // broadcast.
                case 9:
                    {
                        string name = packet.ReadString();
                        LinkedUserObject linkedUser = this.link_client.GetUser(name);
                        if (linkedUser == null)
                        {
                            break;
                        }
                        linkedUser.avatar_count++;
                        if (linkedUser.avatar_count > 2)
                        {
                            linkedUser.avatar_count = 10;
                            return;
                        }
                        linkedUser.avatar = packet.ReadBytes();
                        if (linkedUser.visible)
                        {
                            UserPool.Broadcast(0, ServerOutboundPackets.AvatarPacket(linkedUser));
                        }
                        break;
                    }
                case 10:
                    {
                        string name = packet.ReadString();
                        string text = packet.ReadString();
                        LinkedUserObject user = this.link_client.GetUser(name);
                        // The link flood counter is bumped before any check, even for senders
                        // missing from the roster.
                        Helpers.AddLinkFloodText();
                        if (user != null)
                        {
                            // Only text from a known linked user goes through LinkFilterText; a
                            // name missing from the roster sends its text unfiltered.
                            text = this.LinkFilterText(user, text);
                        }
                        // A filter result of null or empty suppresses the line everywhere.
                        if (String.IsNullOrEmpty(text))
                        {
                            return;
                        }
                        // Users who ignore this name don't receive it. The same line then goes to
                        // chat history with colour codes, to SCAS sessions and, when chat logging
                        // is on, to the chat log.
                        UserPool.BroadcastUnignored(name, ServerOutboundPackets.PublicTextPacket(name, text));
                        ChatHistory.AddLine("\x0003" + "01" + name + "> \x0003" + "12" + text);
                        SCASPool.Broadcast(SCASOutboundPackets.LinkPublicText(name, text));
                        if (CoreSettings.chat_logging)
                        {
                            OtherLogs.WriteChatLog("linked user: " + name + "> " + text);
                        }
                        break;
                    }
                // Emote text, handled like id 10 but sent as an emote packet and stored with a
                // leading asterisk.
                case 11:
                    {
                        string name = packet.ReadString();
                        string text = packet.ReadString();
                        LinkedUserObject user = this.link_client.GetUser(name);
                        Helpers.AddLinkFloodText();
                        if (user != null)
                        {
                            text = this.LinkFilterText(user, text);
                        }
                        if (String.IsNullOrEmpty(text))
                        {
                            return;
                        }
                        UserPool.BroadcastUnignored(name, ServerOutboundPackets.EmoteTextPacket(name, text));
                        ChatHistory.AddLine("\x0003" + "06* " + name + " " + text);
                        SCASPool.Broadcast(SCASOutboundPackets.LinkEmoteText(name, text));
                        if (CoreSettings.chat_logging)
                        {
                            OtherLogs.WriteChatLog("linked user: * " + name + " " + text);
                        }
                        break;
                    }
                // Personal message update; it is stored even for hidden users but broadcast only
                // for visible ones.
                case 13:
                    {
                        string name = packet.ReadString();
                        LinkedUserObject linkedUser = this.link_client.GetUser(name);
                        if (linkedUser == null)
                        {
                            break;
                        }
                        linkedUser.personal_message = packet.ReadString();
                        if (linkedUser.visible)
                        {
                            UserPool.Broadcast(0, ServerOutboundPackets.PersonalMessagePacket(linkedUser));
                        }
                        break;
                    }
                // A linked user joining. The fixed fields come first. Version is read only if any
                // bytes remain, and age, sex, location and region only if more than three remain,
                // so shorter packets still parse.
                case 20:
                    {
                        LinkedUserObject item = new LinkedUserObject();
                        item.file_count = packet.ReadInt16();
                        item.line_type = packet.ReadInt32();
                        item.external_ip = packet.ReadIP();
                        item.dc_port = packet.ReadInt16();
                        item.node_ip = packet.ReadIP();
                        item.node_port = packet.ReadInt16();
                        // One byte between the node port and the name is skipped.
                        packet.SkipByte();
                        item.name = packet.ReadString();
                        item.local_ip = packet.ReadIP();
                        item.browse = packet.ReadByte() == 1;
                        // Users who don't allow browsing are listed with zero files.
                        if (!item.browse)
                        {
                            item.file_count = 0;
                        }
                        item.admin = packet.ReadByte() >= 1;
                        if (packet.Remaining() > 0)
                        {
                            item.version = packet.ReadString();
                        }
                        else
                        {
                            item.version = "";
                        }
                        if (packet.Remaining() > 3)
                        {
                            item.age = packet.ReadByte();
                            item.sex = packet.ReadByte();
                            item.location = packet.ReadByte();
                            item.region = packet.ReadString();
                        }
                        // When AddNewLinkedUser returns true, the user joins the roster. They are
                        // shown locally only when no vroom 0 user has the same name; otherwise
                        // they stay hidden, and later updates about them are not broadcast.
                        if (this.link_client.AddNewLinkedUser(item))
                        {
                            UserObject localUser = UserPool.GetVroom0UserByName(item.name);
                            if (localUser == null)
                            {
                                item.visible = true;
                                UserPool.Broadcast(0, ServerOutboundPackets.LinkJoinPacket(item));
                                SCASPool.Broadcast(SCASOutboundPackets.LinkJoinedItem(item));
                            }
                        }
                        break;
                    }
                // A linked user leaving. The part is announced only when no local vroom 0 user
                // holds the name, which matches how the join was shown. The name is also dropped
                // from users' link ignores.
                case 0x16:
                    {
                        string removedName = this.link_client.RemoveLinkedUser(packet.ReadString());
                        if (removedName != null)
                        {
                            UserObject localUser = UserPool.GetVroom0UserByName(removedName);
                            if (localUser == null)
                            {
                                UserPool.RemoveLinkIgnore(removedName);
                                UserPool.Broadcast(0, ServerOutboundPackets.LinkPartPacket(removedName));
                                SCASPool.Broadcast(SCASOutboundPackets.LinkPartedItem(removedName));
                            }
                        }
                        break;
                    }
                // Same join parsing and visibility rule as id 20.
                case 0x1e:
                    {
                        LinkedUserObject item = new LinkedUserObject();
                        item.file_count = packet.ReadInt16();
                        item.line_type = packet.ReadInt32();
                        item.external_ip = packet.ReadIP();
                        item.dc_port = packet.ReadInt16();
                        item.node_ip = packet.ReadIP();
                        item.node_port = packet.ReadInt16();
                        packet.SkipByte();
                        item.name = packet.ReadString();
                        item.local_ip = packet.ReadIP();
                        item.browse = packet.ReadByte() == 1;
                        if (!item.browse)
                        {
                            item.file_count = 0;
                        }
                        item.admin = packet.ReadByte() >= 1;
                        if (packet.Remaining() > 0)
                        {
                            item.version = packet.ReadString();
                        }
                        else
                        {
                            item.version = "";
                        }
                        if (packet.Remaining() > 3)
                        {
                            item.age = packet.ReadByte();
                            item.sex = packet.ReadByte();
                            item.location = packet.ReadByte();
                            item.region = packet.ReadString();
                        }
                        if (this.link_client.AddNewLinkedUser(item) && (UserPool.GetVroom0UserByName(item.name) == null))
                        {
                            item.visible = true;
                            UserPool.Broadcast(0, ServerOutboundPackets.LinkJoinPacket(item));
                            SCASPool.Broadcast(SCASOutboundPackets.LinkJoinedItem(item));
                        }
                        break;
                    }
                // Browse request from a linked user for a local user. The browse type is true only
                // when its byte equals 80. The target may be null when no local user has the name,
                // and the helper receives it as is.
                case 0x34:
                    {
                        string requester = packet.ReadString();
                        ushort remote_port = packet.ReadInt16();
                        bool browse_type = packet.ReadByte() == 80;
                        byte level = packet.ReadByte();
                        string target_name = packet.ReadString();
                        UserObject target = UserPool.GetUserByName(target_name);
                        FileBrowseHelpers.ProcessLinkedBrowseRequest(this.link_client, requester, target, remote_port, level, browse_type);
                        break;
                    }
                // Link refusal or error from the remote room. Each listed code gets its own
                // message and any other code is reported by number. Every path parts and
                // disconnects the link before telling local users.
                case 0x66:
                    {
                        byte error = packet.ReadByte();
                        switch (error)
                        {
                            case 3:
                                this.link_client.PartAndDisconnect();
                                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14link error: target room's linking is disabled!"));
                                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14room link: disconnected"));
                                return;

                            case 4:
                                this.link_client.PartAndDisconnect();
                                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14link error: your link protocol is too old for target room!"));
                                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14room link: disconnected"));
                                return;

                            case 5:
                                this.link_client.PartAndDisconnect();
                                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14link error: target room is not accepting inbound link requests!"));
                                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14room link: disconnected"));
                                return;

                            case 9:
                                this.link_client.PartAndDisconnect();
                                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14link error: you are banned from linking with this room!"));
                                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14room link: disconnected"));
                                return;

                            case 10:
                                this.link_client.PartAndDisconnect();
                                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14link error: target room does not support english!"));
                                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14room link: disconnected"));
                                return;

                            case 0x58:
                                this.link_client.PartAndDisconnect();
                                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14link error: your room is not on the target room's allow list!"));
                                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14room link: disconnected"));
                                return;
                        }
                        // Fallback for unlisted codes; for example, code 7 shows "link error: type
                        // 7".
                        this.link_client.PartAndDisconnect();
                        UserPool.Broadcast(
                            ServerOutboundPackets.AnnoucePacket("\x0003" + "14link error: type " + error));
                        UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14room link: disconnected"));
                        break;
                    }
                // Announcement relayed from the linked room. After two skipped bytes, the type
                // byte must be 0x2c or the packet is ignored. It counts toward link flood and
                // reaches vroom 0 only.
                case 0x67:
                    {
                        packet.SkipBytes(2);
                        if (packet.ReadByte() != 0x2c)
                        {
                            break;
                        }
                        string announcement = packet.ReadString();
                        Helpers.AddLinkFloodText();
                        UserPool.Broadcast(0, ServerOutboundPackets.AnnoucePacket(announcement));
                        break;
                    }
                // Packet addressed to one local user by nick, with a type byte after two skipped
                // bytes. If the nick names no local user, the inner break falls through to the
                // outer break and the packet is dropped.
                case 0x68:
                    {
                        string nick = packet.ReadString();
                        packet.SkipBytes(2);
                        byte type = packet.ReadByte();
                        switch (type)
                        {
                            // Private message from the linked room to a local user.
                            case 25:
                                {
                                    UserObject target = UserPool.GetUserByName(nick);
                                    if (target == null)
                                    {
                                        break;
                                    }
                                    // A user listed in pm_block receives no linked PMs at all.
                                    if (Settings.pm_block.Contains(target.name))
                                    {
                                        return;
                                    }
                                    string sender = packet.ReadString();
                                    string text = packet.ReadString();
                                    LinkedUserObject linkedSender = this.link_client.GetUser(sender);
                                    // The PM filter and the target's ignore list apply only when
                                    // the sender is in the link roster; a sender name not on the
                                    // roster reaches the target unchecked.
                                    if (linkedSender != null)
                                    {
                                        if (!this.LinkFilterPM(linkedSender, text))
                                        {
                                            return;
                                        }
                                        if (target.ignores.Contains(sender))
                                        {
                                            return;
                                        }
                                    }
                                    target.SendOutboundPacket(ServerOutboundPackets.PMPacket(sender, text));
                                    return;
                                }
                            // Announcement shown to this one user only.
                            case 44:
                                {
                                    UserObject target = UserPool.GetUserByName(nick);
                                    if (target == null)
                                    {
                                        break;
                                    }
                                    string announcement = packet.ReadString();
                                    target.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket(announcement));
                                    return;
                                }
                            // Types 0x35 to 0x38 relay browse results back to a local user: end,
                            // fail, a single item, and start with an item count.
                            case 0x35:
                                {
                                    UserObject target = UserPool.GetUserByName(nick);
                                    if (target == null)
                                    {
                                        break;
                                    }
                                    ushort browse_id = packet.ReadInt16();
                                    target.SendOutboundPacket(ServerOutboundPackets.BrowseEndPacket(browse_id));
                                    return;
                                }
                            case 0x36:
                                {
                                    UserObject target = UserPool.GetUserByName(nick);
                                    if (target == null)
                                    {
                                        break;
                                    }
                                    ushort browse_id = packet.ReadInt16();
                                    target.SendOutboundPacket(ServerOutboundPackets.BrowseFailPacket(browse_id));
                                    return;
                                }
                            case 0x37:
                                {
                                    UserObject target = UserPool.GetUserByName(nick);
                                    if (target == null)
                                    {
                                        break;
                                    }
                                    // The relayed item carries only type, size and content. It is
                                    // rebuilt as a local browse item packet and compressed when
                                    // the target supports compression.
                                    SharedFileObject item = new SharedFileObject();
                                    ushort hash_id = packet.ReadInt16();
                                    item.type = packet.ReadByte();
                                    item.size = packet.ReadInt32();
                                    item.content = packet.ReadBytes();
                                    byte[] content = ServerOutboundPackets.BrowseItemPacket(hash_id, item);
                                    if (target.supports_compression)
                                    {
                                        content = ServerOutboundPackets.CompressPacket(content);
                                    }
                                    target.SendOutboundPacket(content);
                                    return;
                                }
                            case 0x38:
                                {
                                    UserObject target = UserPool.GetUserByName(nick);
                                    if (target == null)
                                    {
                                        break;
                                    }
                                    ushort browse_id = packet.ReadInt16();
                                    ushort count = packet.ReadInt16();
                                    target.SendOutboundPacket(ServerOutboundPackets.BrowseStartPacket(browse_id, count));
                                    return;
                                }
                            // A zlib-compressed batch of browse items; if decompression fails, the
                            // whole batch is dropped silently.
                            case 80:
                                {
                                    byte[] decompressed;
                                    try
                                    {
                                        decompressed = ZLib.Zlib.Decompress(packet.ReadBytes(), false);
                                    }
                                    catch
                                    {
                                        return;
                                    }
                                    packet = new AresDataPacket(decompressed);
                                    // Each entry is a 2-byte length, a type byte and that many
                                    // bytes of body; for example, a 10-byte body uses 2 + 1 + 10 =
                                    // 13 bytes. The loop stops when three or fewer bytes remain.
                                    while (packet.Remaining() > 3)
                                    {
                                        ushort length = packet.ReadInt16();
                                        // An entry of any type other than 0x37 abandons the rest
                                        // of the batch.
                                        if (packet.ReadByte() != 0x37)
                                        {
                                            return;
                                        }
                                        // Looked up again for every entry, so a user who leaves
                                        // mid-batch stops receiving items.
                                        UserObject user = UserPool.GetUserByName(nick);
                                        // The body is read before the null check, so the cursor
                                        // still moves to the next entry when the user is gone.
                                        AresDataPacket item_packet = new AresDataPacket(packet.ReadBytes(length));
                                        if (user == null)
                                        {
                                            continue;
                                        }
                                        SharedFileObject item = new SharedFileObject();
                                        ushort hash_id = item_packet.ReadInt16();
                                        item.type = item_packet.ReadByte();
                                        item.size = item_packet.ReadInt32();
                                        item.content = item_packet.ReadBytes();
                                        byte[] data = ServerOutboundPackets.BrowseItemPacket(hash_id, item);
                                        if (user.supports_compression)
                                        {
                                            data = ServerOutboundPackets.CompressPacket(data);
                                        }
                                        user.SendOutboundPacket(data);
                                    }
                                    return;
                                }
                        }
                        break;
                    }
                case 0x6b:
                    // Records when the linked room last sent this packet, using time_now as the
                    // stamp.
                    this.link_client.last_update_received_time = this.time_now;
                    break;

                // Link acceptance. The remote protocol value must be at least 0xbe1; a lower value
                // parts and disconnects with an error notice.
                case 0x71:
                    packet.SkipBytes(2);
                    if (packet.ReadInt16() >= 0xbe1)
                    {
                        packet.SkipBytes(2);
                        this.link_client.room_name = packet.ReadString();
                        UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14room link: accepted link from " +
                            this.link_client.room_name + " (Y)"));
                        // logged_in is set and room info sent before the user list goes out.
                        this.link_client.logged_in = true;
                        this.link_client.SetRoomInfo();
                        // First sends every logged-in vroom 0 user, then the end marker. Avatars
                        // and personal messages follow in a second pass, so each one refers to a
                        // user already listed.
                        foreach (UserObject roomUser in UserPool.Users)
                        {
                            if (roomUser.IsSet() && (roomUser.logged_in && (roomUser.vroom == 0)))
                            {
                                this.link_client.SendOutboundPacket(ServerOutboundPackets.UserListItemPacket(roomUser, true));
                            }
                        }
                        this.link_client.SendOutboundPacket(ServerOutboundPackets.UserListEndPacket());
                        foreach (UserObject roomUser in UserPool.Users)
                        {
                            if (roomUser.IsSet() && (roomUser.logged_in && (roomUser.vroom == 0)))
                            {
                                this.link_client.SendOutboundPacket(ServerOutboundPackets.AvatarPacket(roomUser));
                                this.link_client.SendOutboundPacket(ServerOutboundPackets.PersonalMessagePacket(roomUser, roomUser.user_message));
                            }
                        }
                    }
                    else
                    {
                        this.link_client.PartAndDisconnect();
                        UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14link error: target room's link protocol is too old!"));
                        UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x0003" + "14room link: disconnected"));
                    }
                    break;

                // Admin command from a linked admin. If local admins or linked admins are
                // disabled, the remote room is told so and nothing runs.
                case 120:
                    {
                        string admin_name = packet.ReadString();
                        if (!Settings.admins || !CoreSettings.allow_linked_admins)
                        {
                            this.link_client.SendOutboundPacket(ServerOutboundPackets.LinkAdminDisabled(admin_name));
                            return;
                        }
                        // The sender must be on the roster and flagged admin, from its join packet
                        // or an id 5 update; otherwise the command is dropped without reply.
                        LinkedUserObject linkedAdmin = this.link_client.GetUser(admin_name);
                        if (linkedAdmin == null)
                        {
                            return;
                        }
                        if (!linkedAdmin.admin)
                        {
                            return;
                        }
                        // The target is looked up in vroom 0 and may be null. The command and a
                        // final argument string are read after it and passed to
                        // OnLinkedAdminCommand.
                        UserObject user = UserPool.GetVroom0UserByName(packet.ReadString());
                        string command = packet.ReadString();
                        this.OnLinkedAdminCommand(linkedAdmin, command, user, packet.ReadString());
                        break;
                    }

                // The remote room reports that our linked admin is disabled there; everyone is
                // told, along with the remote room name.
                case 0x79:
                    {
                        string admin_name = packet.ReadString();
                        UserPool.Broadcast(
                            ServerOutboundPackets.AnnoucePacket("\x0003" + "14" + admin_name + ", linked admin is disabled in " +
                            this.link_client.room_name));
                        break;
                    }
                // Announcement relayed from the link to local admins only.
                case 0x7a:
                    {
                        string announcement = packet.ReadString();
                        UserPool.BroadcastToAdmins(ServerOutboundPackets.AnnoucePacket(announcement));
                        break;
                    }
            }
        }

        /// <summary>
        /// Checks a PM from a local user against the PM filters and returns false to stop it.
        /// Admins and hosts bypass every filter. Colour codes are stripped first and matching is a
        /// case-insensitive substring test, so a trigger split by colouring still matches. Filters
        /// run in list order; the first matching kill, ban or censor decides, and matches of other
        /// types are passed over.
        /// </summary>
        private bool OnPMFilter(UserObject userobj, string text)
        {
            if (userobj.admin || userobj.host)
            {
                return true;
            }
            string stripped = Helpers.StripColors(text);
            FilterItem[] fi = PMFilters.GetFilters();
            if (fi == null)
            {
                return true;               
            }
            foreach(FilterItem item in fi)
            {
                if(stripped.ToUpper().IndexOf(item.trigger.ToUpper()) > -1)
                {
                    switch (item.type)
                    {
                        // Kicks using template 47 and writes the trigger to the admin log;
                        // returning false keeps the PM from being delivered.
                        case "kill":
                            UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket(StringTemplate.GetString(47).Replace("+n", userobj.name)));
                            userobj.Disconnect();
                            this.OnPart(userobj);
                            Stats.UsersParted++;
                            Stats.KickedUsers++;
                            AdminLog.WriteLine(userobj.name + " was kicked for typing in pm " + item.trigger);
                            return false;

                        // Like kill, but records the ban and adds it before disconnecting.
                        case "ban":
                            UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket(StringTemplate.GetString(48).Replace("+n", userobj.name)));
                            this.banstats.Add(userobj.name + " [" + userobj.physical_ip.ToString() + "] was banned by the PM filter");
                            Bans.AddBan(userobj);
                            userobj.Disconnect();
                            this.OnPart(userobj);
                            Stats.UsersParted++;
                            Stats.BannedUsers++;
                            Stats.KickedUsers++;
                            AdminLog.WriteLine(userobj.name + " was banned for typing in pm " + item.trigger);
                            return false;

                        // Blocks the PM without any penalty.
                        case "censor":
                            return false;
                    }
                }
            }
            return true;
        }

        private bool OnJoinFilterBefore(UserObject userobj)
        {
            FilterItem[] fi = JoinFilters.GetFilters();
            // Both IP strings are built once and reused by every filter.
            string ip = userobj.physical_ip.ToString();
            string localIp = userobj.local_ip.ToString();
            if (fi == null)
            {
                return true;
            }
            foreach (FilterItem item in fi)
            {
                switch (item.type)
                {
                    // Removes the trigger's characters from the name and applies NameHelpers
                    // formatting. The new name goes into both orgName and name only when
                    // formatting returns a name no other user holds; otherwise the original name
                    // stands.
                    case "censor":
                        if (userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) > -1)
                        {
                            string newName = userobj.name;
                            newName = Helpers.RemoveChars(newName, item.trigger);
                            newName = NameHelpers.FormatChangingName(newName);
                            if (!(newName == null || UserPool.NameExists(userobj, newName)))
                            {
                                userobj.orgName = newName;
                                userobj.name = newName;
                                continue;
                            }
                        }
                        continue;

                    // Matches the physical or the local IP by prefix.
                    case "ipban":
                        if (ip.StartsWith(item.trigger) || localIp.StartsWith(item.trigger))
                        {
                            return false;
                        }
                        continue;

                    case "nameban":
                        if (userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) <= -1)
                        {
                            continue;
                        }
                        return false;
                    // A trigger that doesn't parse as a number from 0 to 65535 never matches.
                    case "portban":
                        {
                            ushort port;
                            if (ushort.TryParse(item.trigger, out port) && (userobj.dc_port == port))
                            {
                                return false;
                            }
                            continue;
                        }
                    // Refuses clients whose version starts with the trigger, ignoring case.
                    case "versionban":
                        if (!userobj.version.ToUpper().StartsWith(item.trigger.ToUpper()))
                        {
                            continue;
                        }
                        return false;
                    // When the IP prefix or the name substring matches, args becomes the user's
                    // name, provided formatting accepts it and it is free. Unlike censor, orgName
                    // is left unchanged.
                    case "changename":
                        {
                            if (!ip.StartsWith(item.trigger) && (userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) <= -1))
                            {
                                continue;
                            }
                            string changedName = NameHelpers.FormatChangingName(item.args);
                            if (changedName == null || UserPool.NameExists(userobj, changedName))
                            {
                                continue;
                            }
                            userobj.name = changedName;
                            continue;
                        }

                    // Moves the user to the vroom number in args; empty or unparseable args leave
                    // the vroom alone.
                    case "move":
                        {
                            ushort room;
                            if (((!ip.StartsWith(item.trigger) && (userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) <= -1)) || (item.args.Length <= 0)) || !ushort.TryParse(item.args, out room))
                            {
                                continue;
                            }
                            userobj.vroom = room;
                            continue;
                        }
                    // Sends a redirect to the room in the decoded hashlink and refuses the join. A
                    // hashlink that fails to decode skips this filter instead.
                    case "redirect":
                        {
                            if (!ip.StartsWith(item.trigger) && (userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) <= -1))
                            {
                                continue;
                            }
                            ChannelListItem channel = Hashlinks.DecodeHashlink(item.args);
                            if (channel == null)
                            {
                                continue;
                            }
                            userobj.auto_redirect = true;
                            userobj.SendOutboundPacket(ServerOutboundPackets.RedirectPacket(channel));
                            return false;
                        }
                    // Protects a name: args is the reserved name, compared case-sensitively, and
                    // trigger is the one IP allowed to use it, compared in full.
                    case "reservename":
                        {
                            if ((userobj.name == item.args) && (ip != item.trigger))
                            {
                                return false;
                            }
                            continue;
                        }
                }
            }
            return true;
        }

        /// <summary>
        /// Applies join filters after the user is admitted, setting per-user flags or sending
        /// messages; it never refuses. Most types match on IP prefix or case-insensitive name
        /// substring, and +n and +ip in args become the user's name and IP.
        /// </summary>
        private void OnJoinFilterAfter(UserObject userobj)
        {
            FilterItem[] fi = JoinFilters.GetFilters();
            string ip = userobj.physical_ip.ToString();
            if (fi != null)
            {
                foreach (FilterItem item in fi)
                {
                    switch (item.type)
                    {
                        // Only an exact IP match sets antiflood.
                        case "antiflood":
                            if (ip == item.trigger)
                            {
                                userobj.antiflood = true;
                            }
                            continue;

                        // Turns on echo with this user's prepared text.
                        case "echo":
                            if (!ip.StartsWith(item.trigger) && (userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) <= -1))
                            {
                                continue;
                            }
                            userobj.echo = true;
                            userobj.echo_text = item.args.Replace("+n", userobj.name).Replace("+ip", userobj.physical_ip.ToString());
                            continue;

                        // Turns on painting with this user's prepared text.
                        case "paint":
                            if (!ip.StartsWith(item.trigger) && (userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) <= -1))
                            {
                                continue;
                            }
                            userobj.painted = true;
                            userobj.painted_text = item.args.Replace("+n", userobj.name).Replace("+ip", userobj.physical_ip.ToString());
                            continue;

                        // The text appears as a public message from the joining user, in that
                        // user's vroom.
                        case "clone":
                            if (!ip.StartsWith(item.trigger) && (userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) <= -1))
                            {
                                continue;
                            }
                            UserPool.Broadcast(userobj.vroom,
                                ServerOutboundPackets.PublicTextPacket(userobj.name, item.args.Replace("+n", userobj.name).Replace("+ip",
                                userobj.physical_ip.ToString())));
                            continue;

                        // Adds args as a personal message entry for this user when the trigger
                        // matches and args is not empty.
                        case "changemessage":
                            if (((!ip.StartsWith(item.trigger) && (userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) <= -1)) || (item.args.Length <= 0)) || !PMessages.Add(userobj, item.args))
                            {
                                continue;
                            }
                            continue;

                        case "announce":
                            if (!ip.StartsWith(item.trigger) && (userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) <= -1))
                            {
                                continue;
                            }
                            UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.AnnoucePacket(item.args.Replace("+n", userobj.name).Replace("+ip", userobj.physical_ip.ToString())));
                            continue;
                        case "pm":
                            if (!ip.StartsWith(item.trigger) && (userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) <= -1))
                            {
                                continue;
                            }
                            userobj.SendOutboundPacket(ServerOutboundPackets.PMPacket(CoreSettings.room_bot, item.args.Replace("+n", userobj.name).Replace("+ip", userobj.physical_ip.ToString())));
                            continue;
                        // ipsend, logsend and bansend also require the user's level to reach the
                        // level set for that command; ipsend sends the current user list at once.
                        case "ipsend":
                            if ((!ip.StartsWith(item.trigger) && (userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) <= -1)) || (userobj.level < CommandLevels.GetLevel(CommandLevels.LevelCodes.ipsend)))
                            {
                                continue;
                            }
                            userobj.ipsend = true;
                            this.SendUserIPSend(userobj);
                            continue;

                        case "logsend":
                            if ((!ip.StartsWith(item.trigger) && (userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) <= -1)) || (userobj.level < CommandLevels.GetLevel(CommandLevels.LevelCodes.logsend)))
                            {
                                continue;
                            }
                            userobj.logsend = true;
                            continue;

                        case "bansend":
                            if ((!ip.StartsWith(item.trigger) && (userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) <= -1)) || (userobj.level < CommandLevels.GetLevel(CommandLevels.LevelCodes.bansend)))
                            {
                                continue;
                            }
                            userobj.bansend = true;
                            continue;

                        // vspy also requires the user to be an admin.
                        case "vspy":
                            if ((!ip.StartsWith(item.trigger) && (userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) <= -1)) || ((userobj.level < CommandLevels.GetLevel(CommandLevels.LevelCodes.vspy)) || ((!userobj.admin))))
                            {
                                continue;
                            }
                            userobj.vspy = true;
                            continue;

                        // Pins the avatar counter at 10, the value linked users get after too many
                        // avatars.
                        case "disableavatar":
                            if (ip.StartsWith(item.trigger) || userobj.name.ToUpper().IndexOf(item.trigger.ToUpper()) > -1)
                            {
                                userobj.avatar_count = 10;
                            }
                            continue;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the user one bot PM per logged-in user, the user included, each giving name,
        /// physical IP, local IP and port.
        /// </summary>
        private void SendUserIPSend(UserObject userobj)
        {
            foreach (UserObject user in UserPool.Users)
            {
                if (user.IsSet() && user.logged_in)
                {
                    userobj.SendOutboundPacket(
                        ServerOutboundPackets.PMPacket(CoreSettings.room_bot,
                        "IPSEND: " + user.name + " " + user.physical_ip.ToString() + " " + user.local_ip.ToString() + " " + user.dc_port));
                }
            }
        }

        /// <summary>
        /// Starts Work on a new thread and returns at once.
        /// </summary>
        public void Init()
        {
            this.main_thread = new Thread(new ThreadStart(this.Work));
            this.main_thread.Start();
        }

        /// <summary>
        /// Shuts the server down. terminate is set first, followed by a 100 ms pause. Listeners,
        /// user and SCAS sessions, the web server, the link and the UDP socket are then closed in
        /// turn. Errors from stopping the listeners or closing UDP are swallowed so shutdown
        /// carries on.
        /// </summary>
        public void Kill()
        {
            this.terminate = true;
            Thread.Sleep(100);
            try
            {
                this.main_socket.Stop();
                this.scas_socket.Stop();
            }
            catch
            {
            }
            UserPool.KillAllSessions();
            SCASPool.KillSessions();
            if (this.website != null)
            {
                this.website.Die();
            }
            this.link_client.Disconnect();
            if (this.udp_listener != null)
            {
                try
                {
                    this.udp_listener.Close();
                    this.udp_listener = null;
                }
                catch
                {
                }
            }
            this.QuizOn = false;
        }

        /// <summary>
        /// Starts the web server on the configured port; website must already exist.
        /// </summary>
        public void StartHttp()
        {
            this.website.Init(WebServerSettings.port);
        }

        /// <summary>
        /// Stops the web server; website must already exist.
        /// </summary>
        public void StopHttp()
        {
            this.website.Die();
        }

    }
}
