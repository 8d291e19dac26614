/*
 * Links this room to one other room and controls what crosses that link. LinkCommand handles the
 * chat commands that start an outbound link, drop it, report on it, send admin commands to the
 * linked room and edit the allow list. OnLinkLogin instead turns an inbound socket into the link
 * session, or refuses it with an error code. Both paths store the session in the shared
 * link_client, whose IsSet and IsLinking states gate the other commands. LinkFilterPM and
 * LinkFilterText apply this room's filters to what linked users send, and OnLinkedAdminCommand
 * carries out a linked admin's action on a local user.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using Ares.ServerComponents;

namespace cb0tServer
{
    public partial class ServerCore
    {
        // a linked user's PM to a local user passes the room's PM filter: a matching kill, ban or censor rule drops it
        private bool LinkFilterPM(LinkedUserObject user, string text)
        {
            // Linked admins skip the PM filter entirely. The method returns true to let the PM
            // through and false to drop it.
            if (user.admin)
                return true;

            // Colors are stripped and the case folded, so a trigger matches whatever its case or
            // colouring: trigger "spam" matches "SpAm" in the text.
            string stripped = Helpers.StripColors(text).ToUpper();

            // Only kill, ban and censor rules drop a PM here. Other rule types do nothing to
            // linked users' PMs, and nothing is rewritten.
            foreach (FilterItem item in PMFilters.GetFilters())
                if (stripped.IndexOf(item.trigger.ToUpper()) > -1 && (item.type == "kill" || item.type == "ban" || item.type == "censor"))
                    return false;

            return true;
        }

        // a linked user's public text or emote passes the room's word filter: the rules that stop a local
        // user's text (censor; kill, ban and muzzle for non-admins) drop it, replace rewrites it
        private string LinkFilterText(LinkedUserObject user, string text)
        {
            // With the room's filter setting off, linked text passes untouched; LinkFilterPM has
            // no such switch.
            if (!Settings.filter)
                return text;

            foreach (FilterItem item in WordFilters.GetFilters())
            {
                // Each rule is tested against the current text, which earlier replace rules may
                // already have changed.
                if (Helpers.StripColors(text).ToUpper().IndexOf(item.trigger.ToUpper()) == -1)
                    continue;

                // An empty string is the drop signal to the caller. Censor drops even an admin's
                // text; kill, ban and muzzle drop only a non-admin's.
                if (item.type == "censor" || (!user.admin && (item.type == "kill" || item.type == "ban" || item.type == "muzzle")))
                    return String.Empty;

                // The trigger is escaped so it matches literally, ignoring case. Each "$" in the
                // replacement is doubled so Regex.Replace writes it as is: a replacement of "5$"
                // becomes "5$$" and yields "5$".
                if (item.type == "replace")
                    text = Regex.Replace(text, Regex.Escape(item.trigger), item.args.Replace("$", "$$"), RegexOptions.IgnoreCase);
            }

            return text;
        }

        // an admin of the linked room acts on a user of room 0; the room and the admin are told
        private void OnLinkedAdminCommand(LinkedUserObject admin, string command, UserObject target, string args)
        {
            string done;
            ushort vroom;

            // A missing or host target turns the command into an empty string, which no case
            // matches, so the default branch sends the refusal.
            if (target == null || target.host)
                command = String.Empty; // refused below

            switch (command)
            {
                case "kill":
                case "ban":
                    // kill and ban share the teardown. Before it, ban alone adds the ban record,
                    // the ban itself and its counter.
                    done = command == "kill" ? "killed" : "banned";
                    if (command == "ban")
                    {
                        banstats.Add(target.name + " [" + target.physical_ip + "] was banned by " + admin.name + " of " + link_client.room_name);
                        Bans.AddBan(target);
                        Stats.BannedUsers++;
                    }
                    target.Disconnect();
                    OnPart(target);
                    Stats.UsersParted++;
                    Stats.KickedUsers++;
                    break;

                case "muzzle":
                    done = "muzzled";
                    Muzzles.AddMuzzle(target);
                    target.muzzled = true;
                    break;

                case "unmuzzle":
                    done = "unmuzzled";
                    Muzzles.RemoveMuzzle(target);
                    target.muzzled = false;
                    break;

                case "kiddy":
                    done = "kiddied";
                    Kiddys.AddKiddy(target);
                    target.kiddied = true;
                    break;

                case "unkiddy":
                    done = "unkiddied";
                    Kiddys.RemoveKiddy(target);
                    target.kiddied = false;
                    break;

                case "lower":
                    done = "lowered";
                    Lowers.AddLower(target);
                    target.lowered = true;
                    break;

                case "unlower":
                    done = "unlowered";
                    Lowers.RemoveLower(target);
                    target.lowered = false;
                    break;

                case "move":
                    // A move whose argument is not a number from 0 to 65535 is refused like an
                    // unknown command.
                    if (!ushort.TryParse(args, out vroom))
                        goto default;
                    done = "moved to vroom " + vroom;
                    OnVroomJoin(target, vroom);
                    break;

                default:
                    // The refusal goes only to the linked admin, wrapped for that name in a link
                    // data packet; nothing is logged or broadcast.
                    link_client.SendOutboundPacket(ServerOutboundPackets.LinkDataToTarget(admin.name,
                        ServerOutboundPackets.AnnoucePacket("\x000314room link: refused in " + CoreSettings.room_name)));
                    return;
            }

            // This line is reached only through a case that set done, so target is non-null here.
            // The same text is broadcast to every local user, sent back to the admin and logged.
            string text = "\x000314" + target.name + " has been " + done + " by " + admin.name + " of " + link_client.room_name;
            UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket(text));
            link_client.SendOutboundPacket(ServerOutboundPackets.LinkDataToTarget(admin.name, ServerOutboundPackets.AnnoucePacket(text)));
            AdminLog.WriteLine(target.name + " has been " + done + " by " + admin.name + " of " + link_client.room_name);
        }

        // a link login on the room port: refused with 0x66 and the reason, or the socket becomes the link session
        private void OnLinkLogin(UserObject client, AresDataPacket packet)
        {
            // The packet bytes are taken before any field is read, so the same login can be handed
            // to ProcessLinkPacket once the session exists.
            byte[] login = packet.ToByteArray();
            ushort port = packet.ReadInt16();
            ushort version = packet.ReadInt16();
            packet.SkipBytes(2);
            // The remote room is described by the port and name it sent plus the socket's address,
            // for the allow-list check.
            ChannelListItem room = new ChannelListItem(packet.ReadString(), String.Empty, port, 0, client.physical_ip, IPAddress.Any);
            byte error = 0;

            // The first failing check sets the code sent back. Linking off gives 3, inbound links
            // off or a link already set gives 5, an older protocol gives 4, and a room missing
            // from a required allow list gives 0x58.
            if (!CoreSettings.allow_linking)
                error = 3;
            else if (!CoreSettings.allow_inbound_links || link_client.IsSet())
                error = 5;
            else if (version < LinkClient.protocol_version)
                error = 4;
            else if (CoreSettings.link_allow_list_only && !LinkAllowList.CanAcceptLink(room))
                error = 0x58;

            if (error > 0)
            {
                client.SendOutboundPacket(ServerOutboundPackets.LinkErrorPacket(error));
                client.Disconnect();
                return;
            }

            // The pool slot is replaced with a blank UserObject, so the socket no longer appears
            // as a user. The new LinkClient holds the socket as the one link session.
            UserPool.Users[client.id] = new UserObject();
            link_client = new LinkClient(client, port, time_now);
            link_client.SendOutboundPacket(ServerOutboundPackets.LinkLoginPacket(0x71));
            // The 0x71 reply is sent first, then the saved login is processed as a packet of id
            // 0x71.
            ProcessLinkPacket(0x71, new AresDataPacket(login));
        }

        private bool LinkCommand(UserObject userobj, string command, string args, bool in_main)
        {
            // Returns true once a command is handled or refused, and false for a name it does not
            // know. The allow-list commands also return false when the caller is not a host.
            switch (command)
            {
                case "link":
                    {
                        if (!Allowed(userobj, in_main, CommandLevels.LevelCodes.link))
                            return true;

                        ChannelListItem room = Hashlinks.DecodeHashlink(args);

                        // The checks run in order: a bad hashlink is reported before disabled
                        // linking, and an existing session blocks a new link.
                        if (room == null)
                            Reply(userobj, in_main, "\x000314Invalid hashlink");
                        else if (!CoreSettings.allow_linking)
                            Reply(userobj, in_main, "\x000314Linking is disabled in this room");
                        else if (link_client.IsSet())
                            Reply(userobj, in_main, "\x000314room link: already linked to " + link_client.room_name);
                        else
                        {
                            // The new outbound session is stored in link_client before the outcome
                            // is known, so the room is only told it is connecting.
                            link_client = new LinkClient(room, time_now);
                            UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000314room link: connecting to " + room.name));
                        }

                        return true;
                    }

                case "unlink":
                    if (!Allowed(userobj, in_main, CommandLevels.LevelCodes.unlink))
                        return true;

                    // unlink checks IsSet, whereas linkinfo and linkhash check IsLinking.
                    if (!link_client.IsSet())
                        Reply(userobj, in_main, "\x000314room link: not linked");
                    else
                    {
                        link_client.PartAndDisconnect();
                        UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000314room link: disconnected"));
                    }

                    return true;

                case "linkinfo":
                    if (!Allowed(userobj, in_main, CommandLevels.LevelCodes.linkinfo))
                        return true;

                    if (!link_client.IsLinking())
                        Reply(userobj, in_main, "\x000314room link: not linked");
                    else
                        Reply(userobj, in_main, "\x000314room link: " + link_client.room.name + " at " + link_client.room.externalIp + ":" +
                            link_client.room.port + " with " + link_client.GetLinkedUsers().Length + " users");

                    return true;

                case "linkhash":
                    // linkhash has no level check, unlike linkinfo.
                    if (!link_client.IsLinking())
                        Reply(userobj, in_main, "\x000314room link: not linked");
                    else
                        Reply(userobj, in_main, "\x000314" + Hashlinks.EncodeHashlink(link_client.room));

                    return true;

                case "linkadmin":
                    {
                        // #linkadmin <command> <name> [args]: an admin command for a user of the linked room
                        string[] parts = args.Split(new char[] { ' ' }, 3);
                        CommandLevels.LevelCodes code;

                        // The split keeps at most three parts, so the trailing args keep their
                        // spaces: "kill bob" gives kill and bob, and "move bob 2" gives move, bob
                        // and 2. The command name must parse as a LevelCodes name, and the caller
                        // needs the level of that same command.
                        if (parts.Length < 2 || !Enum.TryParse(parts[0], out code))
                        {
                            Reply(userobj, in_main, "\x000314Unknown command: #linkadmin " + args);
                            return true;
                        }

                        if (!Allowed(userobj, in_main, code))
                            return true;

                        // Only the name is checked here. The command and its args are sent over
                        // the link together with the caller's name.
                        if (!link_client.IsLinking() || link_client.GetUser(parts[1]) == null)
                            Reply(userobj, in_main, "\x000314room link: no linked user " + parts[1]);
                        else
                            link_client.SendOutboundPacket(ServerOutboundPackets.LinkAdminCommand(userobj.name, parts[1], parts[0],
                                parts.Length > 2 ? parts[2] : String.Empty));

                        return true;
                    }

                case "addlinkallow":
                    {
                        if (!userobj.host)
                            return false;

                        ChannelListItem room = Hashlinks.DecodeHashlink(args);

                        if (room == null)
                            Reply(userobj, in_main, "\x000314Invalid hashlink");
                        else
                        {
                            LinkAllowList.AddItem(room);
                            Reply(userobj, in_main, "\x000314" + room.name + " may link to this room");
                        }

                        return true;
                    }

                case "remlinkallow":
                    if (!userobj.host)
                        return false;

                    if (LinkAllowList.RemoveItem(args))
                        Reply(userobj, in_main, "\x000314" + args + " was removed from the link allow list");
                    else
                        Reply(userobj, in_main, "\x000314" + args + " is not on the link allow list");

                    return true;

                case "listlinkallow":
                    {
                        if (!userobj.host)
                            return false;

                        string[] names = LinkAllowList.GetList();

                        // GetList signals an empty list with null, not an empty array.
                        if (names == null)
                            Reply(userobj, in_main, "\x000314The link allow list is empty");
                        else
                            foreach (string name in names)
                                Reply(userobj, in_main, "\x000314" + name);

                        return true;
                    }
            }

            return false;
        }
    }
}
