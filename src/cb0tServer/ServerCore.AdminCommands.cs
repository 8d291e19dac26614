/*
 * Runs the room's # admin commands. AdminCommand returns false only for names not in
 * admin_commands, so the caller can try other handlers. For a known name it checks the caller's
 * level, finds a target user for the names in admin_user_commands, carries out the action and
 * returns true, even when permission or the target is missing. Most actions pair a state change
 * with a broadcast or reply and a line in the admin log. Ban-related ones go through BanActivity,
 * which also keeps them for #banstats and sends them to admins who turned bansend on.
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
        // the admin commands; each one's level code has its name, but #clearscreen uses clear
        private static string[] admin_commands = { "kill", "ban", "unban", "listbans", "cbans", "rangeban", "rangeunban", "listrangebans",
            "muzzle", "unmuzzle", "mtimeout", "kiddy", "unkiddy", "lower", "unlower", "move", "changename", "oldname", "echo", "unecho",
            "paint", "unpaint", "clone", "addkewltext", "remkewltext", "disableavatar", "changemessage", "oldmessage", "redirect", "whois",
            "whowas", "clearscreen", "shout", "announce", "adminmsg", "admins", "stats", "banstats", "bansend", "ipsend", "logsend", "vspy" };

        // the admin commands whose arguments start with a user id
        private static string[] admin_user_commands = { "kill", "ban", "muzzle", "unmuzzle", "kiddy", "unkiddy", "lower", "unlower", "move",
            "changename", "oldname", "echo", "unecho", "paint", "unpaint", "clone", "addkewltext", "remkewltext", "disableavatar",
            "changemessage", "oldmessage", "redirect", "whois" };

        private bool AdminCommand(UserObject userobj, string command, string args, bool in_main)
        {
            if (Array.IndexOf(admin_commands, command) == -1) return false;

            // Each command must name a LevelCodes member, with clearscreen mapped to clear, or
            // Enum.Parse throws; e.g. "ban" parses to LevelCodes.ban.
            CommandLevels.LevelCodes code = (CommandLevels.LevelCodes)Enum.Parse(typeof(CommandLevels.LevelCodes), command == "clearscreen" ? "clear" : command);
            // A denied command still returns true, so it is consumed and not passed on.
            if (!Allowed(userobj, in_main, code)) return true;

            UserObject target = null;
            // Commands without a target keep their whole argument text in rest.
            string rest = args;

            if (Array.IndexOf(admin_user_commands, command) > -1)
            {
                // TargetUser finds the user named at the start of args and hands the remaining
                // text back in rest; when no user is found the command stops here but still counts
                // as handled.
                target = TargetUser(userobj, in_main, args, out rest);
                if (target == null) return true;
            }

            switch (command)
            {
                // A kill is counted both as a part and as a kick.
                case "kill":
                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000314" + target.name + " has been killed by " + userobj.name));
                    AdminLog.WriteLine(userobj.name + " killed " + target.name);
                    target.Disconnect();
                    OnPart(target);
                    Stats.UsersParted++;
                    Stats.KickedUsers++;
                    break;

                // The ban is stored before the disconnect; the target counts as parted, banned and
                // kicked, and the record goes through BanActivity, which also writes the admin
                // log.
                case "ban":
                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000314" + target.name + " has been banned by " + userobj.name));
                    BanActivity(target.name + " [" + target.physical_ip.ToString() + "] was banned by " + userobj.name);
                    Bans.AddBan(target);
                    target.Disconnect();
                    OnPart(target);
                    Stats.UsersParted++;
                    Stats.BannedUsers++;
                    Stats.KickedUsers++;
                    break;

                case "unban":
                    {
                        int id;
                        // The whole of args is the id. Text that is not a number skips RemoveBan
                        // and gives null, and a null from RemoveBan takes the same path to the
                        // unknown-id reply.
                        string name = int.TryParse(args, out id) ? Bans.RemoveBan(id) : null;

                        if (name == null)
                            Reply(userobj, in_main, "\x000314Unknown ban id: " + args);
                        else
                        {
                            UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000314" + name + " has been unbanned by " + userobj.name));
                            BanActivity(name + " was unbanned by " + userobj.name);
                        }
                        break;
                    }

                case "listbans":
                    {
                        BanItem[] bans = Bans.GetBans();

                        for (int i = 0; i < bans.Length; i++)
                            Reply(userobj, in_main, "\x000314" + i + ": " + bans[i].name + " [" + bans[i].ip.ToString() + "]");

                        Reply(userobj, in_main, "\x000314" + bans.Length + " bans");
                        break;
                    }

                // Clears bans, range bans and stored muzzles, then resets every user's muzzled
                // flag, because the flag lives on the user object apart from the list; kiddies and
                // lowers stay as they are.
                case "cbans":
                    Bans.ClearBans();
                    RangeBans.ClearBans();
                    Muzzles.ClearMuzzles();

                    foreach (UserObject c in UserPool.Users)
                        c.muzzled = false;

                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000314" + "All bans, range bans and muzzles have been cleared by " + userobj.name));
                    BanActivity("all bans, range bans and muzzles were cleared by " + userobj.name);
                    break;

                case "rangeban":
                    // Empty args do nothing and send no reply.
                    if (args.Length == 0) break;
                    RangeBans.AddBan(args);
                    Reply(userobj, in_main, "\x000314" + args + " has been range banned");
                    BanActivity(args + " was range banned by " + userobj.name);
                    break;

                case "rangeunban":
                    {
                        ushort id;
                        // Unlike unban, the id is parsed as ushort, so negative values or values
                        // over 65535 count as unknown.
                        string range = ushort.TryParse(args, out id) ? RangeBans.RemoveBan(id) : null;

                        if (range == null)
                            Reply(userobj, in_main, "\x000314Unknown range ban id: " + args);
                        else
                        {
                            Reply(userobj, in_main, "\x000314" + range + " has been range unbanned");
                            BanActivity(range + " was range unbanned by " + userobj.name);
                        }
                        break;
                    }

                case "listrangebans":
                    {
                        // A null from GetBans counts as an empty list, so the count line still
                        // shows 0.
                        string[] ranges = RangeBans.GetBans() ?? new string[0];

                        for (int i = 0; i < ranges.Length; i++)
                            Reply(userobj, in_main, "\x000314" + i + ": " + ranges[i]);

                        Reply(userobj, in_main, "\x000314" + ranges.Length + " range bans");
                        break;
                    }

                case "muzzle":
                    // The flag takes effect now; the Muzzles record is what CheckTimeouts later
                    // expires.
                    target.muzzled = true;
                    Muzzles.AddMuzzle(target);
                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000314" + target.name + " has been muzzled by " + userobj.name));
                    AdminLog.WriteLine(userobj.name + " muzzled " + target.name);
                    break;

                case "unmuzzle":
                    // The flag is cleared and the announcement sent even when no record matched.
                    target.muzzled = false;
                    Muzzles.RemoveMuzzle(target);
                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000314" + target.name + " has been unmuzzled by " + userobj.name));
                    AdminLog.WriteLine(userobj.name + " unmuzzled " + target.name);
                    break;

                case "mtimeout":
                    {
                        int minutes;

                        // Non-numeric or negative values are ignored without a reply; 0 is
                        // accepted and turns expiry off in Muzzles.CheckTimeouts.
                        if (!int.TryParse(args, out minutes) || minutes < 0) break;

                        Settings.mtimeout = minutes;
                        Settings.Save();
                        Reply(userobj, in_main, "\x000314Muzzle timeout: " + minutes + " minutes");
                        AdminLog.WriteLine(userobj.name + " set the muzzle timeout to " + minutes + " minutes");
                        break;
                    }

                // Like lower below, this sets the live flag and stores a record; no announcement
                // is sent, only the admin log line.
                case "kiddy":
                    target.kiddied = true;
                    Kiddys.AddKiddy(target);
                    AdminLog.WriteLine(userobj.name + " kiddied " + target.name);
                    break;

                case "unkiddy":
                    target.kiddied = false;
                    Kiddys.RemoveKiddy(target);
                    AdminLog.WriteLine(userobj.name + " unkiddied " + target.name);
                    break;

                case "lower":
                    target.lowered = true;
                    Lowers.AddLower(target);
                    AdminLog.WriteLine(userobj.name + " lowered " + target.name);
                    break;

                case "unlower":
                    target.lowered = false;
                    Lowers.RemoveLower(target);
                    AdminLog.WriteLine(userobj.name + " unlowered " + target.name);
                    break;

                case "move":
                    {
                        ushort vroom;

                        // rest must be a vroom number from 0 to 65535; anything else does nothing.
                        if (!ushort.TryParse(rest, out vroom)) break;

                        OnVroomJoin(target, vroom);
                        AdminLog.WriteLine(userobj.name + " moved " + target.name + " to vroom " + vroom);
                        break;
                    }

                case "changename":
                case "oldname":
                    {
                        // Kept first because a successful OnNameChanging changes target.name.
                        string old_name = target.name;

                        // oldname ignores rest and restores orgName.
                        if (OnNameChanging(target, command == "oldname" ? target.orgName : rest))
                            AdminLog.WriteLine(userobj.name + " renamed " + old_name + " to " + target.name);
                        else
                            Reply(userobj, in_main, "\x000314Unable to rename " + old_name);
                        break;
                    }

                case "echo":
                case "unecho":
                    // Echo is on only for echo with text; unecho, or echo with nothing after the
                    // target, turns it off and stores rest. The log line builds its verb by adding
                    // "ed", so "echo" gives "echoed".
                    target.echo = command == "echo" && rest.Length > 0;
                    target.echo_text = rest;
                    AdminLog.WriteLine(userobj.name + " " + command + "ed " + target.name);
                    break;

                case "paint":
                case "unpaint":
                    // Same rule as echo: paint with empty rest leaves painting off.
                    target.painted = command == "paint" && rest.Length > 0;
                    target.painted_text = rest;
                    AdminLog.WriteLine(userobj.name + " " + command + "ed " + target.name);
                    break;

                case "clone":
                    // Sends rest as public text under the target's name, to the target's vroom
                    // only.
                    UserPool.Broadcast(target.vroom, ServerOutboundPackets.PublicTextPacket(target.name, rest));
                    AdminLog.WriteLine(userobj.name + " cloned " + target.name + ": " + rest);
                    break;

                case "addkewltext":
                case "remkewltext":
                    // Here any command that is not addkewltext is remkewltext, so unicode becomes
                    // false.
                    target.unicode = command == "addkewltext";
                    AdminLog.WriteLine(userobj.name + " " + (target.unicode ? "added" : "removed") + " kewl text for " + target.name);
                    break;

                case "disableavatar":
                    // Clears the avatar and sends the resulting avatar packet to the target's
                    // vroom.
                    target.avatar = null;
                    target.avatar_count = 10;
                    UserPool.Broadcast(target.vroom, ServerOutboundPackets.AvatarPacket(target));
                    AdminLog.WriteLine(userobj.name + " disabled the avatar of " + target.name);
                    break;

                case "changemessage":
                case "oldmessage":
                    // changemessage stores the text in PMessages so it is applied again later;
                    // oldmessage drops the record and blanks the message.
                    if (command == "changemessage")
                        PMessages.Add(target, rest);
                    else
                        PMessages.Remove(target);

                    target.user_message = command == "changemessage" ? rest : String.Empty;
                    UserPool.Broadcast(target.vroom, ServerOutboundPackets.PersonalMessagePacket(target, target.user_message));
                    AdminLog.WriteLine(userobj.name + " changed the personal message of " + target.name + " to " + target.user_message);
                    break;

                case "redirect":
                    {
                        // rest must be a room hashlink; DecodeHashlink gives null for anything it
                        // cannot read, which only earns a reply.
                        ChannelListItem room = Hashlinks.DecodeHashlink(rest);

                        if (room == null)
                        {
                            Reply(userobj, in_main, "\x000314Invalid hashlink");
                            break;
                        }

                        // The redirect packet is queued before the target is disconnected; a
                        // redirect counts as a part but not as a kick.
                        target.SendOutboundPacket(ServerOutboundPackets.RedirectPacket(room));
                        AdminLog.WriteLine(userobj.name + " redirected " + target.name + " to " + room.name);
                        target.Disconnect();
                        OnPart(target);
                        Stats.UsersParted++;
                        break;
                    }

                case "whois":
                    // Five reply lines: names, addresses and port, version, vroom with level and
                    // role, and the DNS value.
                    Reply(userobj, in_main, "\x000314" + "name: " + target.name + " (" + target.orgName + ")");
                    Reply(userobj, in_main, "\x000314" + "address: " + target.physical_ip.ToString() + ", local: " + target.local_ip.ToString() + ", port: " + target.dc_port);
                    Reply(userobj, in_main, "\x000314" + "version: " + target.version);
                    Reply(userobj, in_main, "\x000314" + "vroom: " + target.vroom + ", level: " + target.level + (target.admin ? " (admin)" : "") + (target.host ? " (host)" : ""));
                    Reply(userobj, in_main, "\x000314" + "dns: " + target.dns_value);
                    break;

                case "whowas":
                    // Passes args unchanged to Whowas.Query and prints one line per match; with no
                    // match nothing is printed.
                    foreach (WhowasUserItem item in Whowas.Query(args))
                        Reply(userobj, in_main, "\x000314" + item.name + " [" + item.ip.ToString() + "] " + item.timestamp.ToString());
                    break;

                case "clearscreen":
                    // Sends 100 blank announce lines to every user in the caller's vroom.
                    for (int i = 0; i < 100; i++)
                        UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.AnnoucePacket(" "));

                    AdminLog.WriteLine(userobj.name + " cleared the screens of vroom " + userobj.vroom);
                    break;

                case "shout":
                    // shout calls Broadcast without a vroom, while announce below passes the
                    // caller's vroom; neither adds a colour code or the sender's name.
                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket(args));
                    break;

                case "announce":
                    UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.AnnoucePacket(args));
                    break;

                case "adminmsg":
                    // Goes only to admins, through BroadcastToAdmins, tagged with the sender's
                    // name.
                    UserPool.BroadcastToAdmins(ServerOutboundPackets.AnnoucePacket("\x000314[admins] " + userobj.name + "> " + args));
                    break;

                case "admins":
                    // Lists logged-in admins and hosts, skipping cloaked ones, to the caller's
                    // whole vroom rather than as a reply.
                    foreach (UserObject c in UserPool.Users)
                        if (c.IsSet() && c.logged_in && (c.admin || c.host) && !c.cloaked)
                            UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.AnnoucePacket("\x000314" + "admin: " + c.name + " [level " + c.level + "]"));
                    break;

                case "stats":
                    {
                        // Uptime since Stats.StartTime, shown in days, hours and minutes; seconds
                        // are dropped.
                        TimeSpan uptime = DateTime.Now - Stats.StartTime;

                        Reply(userobj, in_main, "\x000314" + "uptime: " + uptime.Days + " days " + uptime.Hours + " hours " + uptime.Minutes + " minutes");
                        Reply(userobj, in_main, "\x000314" + "peak users: " + Stats.PeakUserCount + ", joins: " + Stats.JoinedUsers + ", parts: " + Stats.UsersParted);
                        Reply(userobj, in_main, "\x000314" + "kicks: " + Stats.KickedUsers + ", bans: " + Stats.BannedUsers);
                        Reply(userobj, in_main, "\x000314" + "bytes sent: " + Stats.BytesSent + ", received: " + Stats.BytesReceived);
                        break;
                    }

                case "banstats":
                    // Lists every stored ban action, then their count.
                    foreach (string line in banstats)
                        Reply(userobj, in_main, "\x000314" + line);

                    Reply(userobj, in_main, "\x000314" + banstats.Count + " ban actions");
                    break;

                case "bansend":
                case "ipsend":
                case "logsend":
                case "vspy":
                    {
                        // Only the exact lower-case words on and off are accepted; anything else
                        // is ignored without a reply.
                        if (args != "on" && args != "off") break;

                        bool on = args == "on";

                        if (command == "bansend") userobj.bansend = on;
                        else if (command == "logsend") userobj.logsend = on;
                        else if (command == "vspy") userobj.vspy = on;
                        else
                        {
                            userobj.ipsend = on;
                            // Turning ipsend on also calls SendUserIPSend at once.
                            if (on) SendUserIPSend(userobj);
                        }

                        Reply(userobj, in_main, "\x000314" + command + " " + args);
                        break;
                    }
            }

            // Every known command reaches here, including ones that did nothing.
            return true;
        }

        // a line of ban activity: kept for #banstats, sent to admins with bansend on and logged
        private void BanActivity(string text)
        {
            // The level bansend needs, read on each call so a changed level takes effect at once.
            byte level = CommandLevels.GetLevel(CommandLevels.LevelCodes.bansend);

            banstats.Add(text);

            // Only logged-in admins or hosts who turned bansend on and have at least that level
            // get the PM from the room bot.
            foreach (UserObject c in UserPool.Users)
                if (c.IsSet() && c.logged_in && c.bansend && (c.admin || c.host) && c.level >= level)
                    c.SendOutboundPacket(ServerOutboundPackets.PMPacket(CoreSettings.room_bot, "BANSEND: " + text));

            AdminLog.WriteLine(text);
        }
    }
}
