/*
 * Handles the commands that are not limited to admins. The first switch serves every user; after
 * it, users who are neither admin nor host reach the second switch only while Settings.general is
 * on. Returning true marks the command as handled and stops the chain in OnCommand, while false
 * passes it on to the later handlers. #ping records a timestamp and sends the target a PING, and
 * the client's answer comes back as a command handled in the first switch.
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
        // The global commands answer everyone; the general ones everyone while Settings.general is on, admins and hosts always.
        private bool GlobalCommand(UserObject userobj, string command, string args, bool in_main)
        {
            string rest;
            UserObject target;

            switch (command)
            {
                case "login":
                    // With admin logins off, or for a host, the command is swallowed with no
                    // reply.
                    if (!Settings.admins || userobj.host)
                        return true;

                    string[] passwords = { CoreSettings.password1, CoreSettings.password2, CoreSettings.password3, CoreSettings.password4 };
                    // The matching slot gives the level: a match in the third slot gives 3, and no
                    // match gives -1 + 1 = 0. When two slots hold the same text, LastIndexOf makes
                    // the higher one win.
                    int level = Array.LastIndexOf(passwords, args) + 1;

                    // An empty argument is refused before the level is looked at.
                    if (args.Length == 0 || level == 0)
                    {
                        Reply(userobj, in_main, "\x000314Wrong password");
                        AdminLog.WriteLine(userobj.name + " [" + userobj.physical_ip + "] failed to log in");
                        return true;
                    }

                    userobj.admin = true;
                    userobj.level = (byte)level;
                    OnAdminStatusChanged(userobj);
                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket(StringTemplate.GetString(StringId.LoginUpdate).Replace("+n", userobj.name).Replace("+l", userobj.level.ToString())));
                    return true;

                case "logout":
                    // Hosts keep their admin rights; for them and for non-admins, logout does
                    // nothing and sends no reply.
                    if (userobj.admin && !userobj.host)
                    {
                        userobj.admin = false;
                        userobj.level = 0;
                        OnAdminStatusChanged(userobj);
                        Reply(userobj, in_main, "\x000314You are now a regular user");
                    }
                    return true;

                // #info always answers in the main chat and #pminfo always by PM, whatever chat
                // they were typed in.
                case "info":
                case "pminfo":
                    ListUsers(userobj, command == "info", false);
                    return true;

                case "id":
                    Reply(userobj, in_main, "\x000314Your id is " + userobj.id);
                    return true;

                case "\x0001ping\x0001": // the target's client answers the PING of #ping below in a PM to the bot
                    // OnCommand lowercases commands, so the upper-case PING the client sends back
                    // still matches. The time now, in milliseconds, is handed over together with
                    // the answering user.
                    UserPool.BroadcastPingReply(userobj, DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond);
                    return true;

                case "help":
                case "pmhelp":
                    OnHelp(userobj, command == "help");
                    return true;
            }

            // Everything below needs Settings.general on unless the user is admin or host; false
            // lets the later handlers try the command.
            if (!Settings.general && !userobj.admin && !userobj.host)
                return false;

            switch (command)
            {
                case "vroom":
                    if (args == "lock" || args == "unlock")
                    {
                        // Locking needs admin or host even while general commands are open to
                        // everyone.
                        if (!userobj.admin && !userobj.host)
                        {
                            Reply(userobj, in_main, "\x000314You are not allowed to use this command");
                            return true;
                        }

                        // Remove followed by Add keeps a vroom in the locked list at most once,
                        // whether it is locked or unlocked.
                        Settings.locked_vrooms.Remove(userobj.vroom);
                        if (args == "lock") Settings.locked_vrooms.Add(userobj.vroom);
                        Settings.Save();
                        UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.AnnoucePacket("\x000314vroom " + userobj.vroom + " has been " + args + "ed by " + userobj.name));
                        return true;
                    }

                    ushort vroom;

                    // Anything that is not a number from 0 to 65535 gets the usage line; otherwise
                    // OnVroomJoinCheck decides whether the move is allowed.
                    if (!ushort.TryParse(args, out vroom))
                        Reply(userobj, in_main, "\x000314Usage: #vroom <number>");
                    else if (OnVroomJoinCheck(userobj, vroom))
                        OnVroomJoin(userobj, vroom);
                    else
                        Reply(userobj, in_main, "\x000314vroom " + vroom + " is locked");
                    return true;

                case "ping":
                    target = TargetUser(userobj, in_main, args, out rest);

                    if (target != null)
                    {
                        // The ping is remembered on the sender with the target's name and a
                        // millisecond timestamp, for the answer handled in the first switch; for
                        // example, Ticks 10,000,000 / 10,000 = 1,000 ms.
                        PingUserObject ping = new PingUserObject();
                        ping.name = target.name;
                        ping.timestamp = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                        userobj.pings.Add(ping);
                        target.SendOutboundPacket(ServerOutboundPackets.PMPacket(CoreSettings.room_bot, "\x0001PING\x0001"));
                    }
                    return true;

                case "quote":
                    Reply(userobj, in_main, "\x000314" + (Quotes.RandomQuote() ?? "There are no quotes"));
                    return true;

                case "viewmotd":
                    MOTD.ViewMotd(userobj);
                    return true;

                case "whisper":
                    target = TargetUser(userobj, in_main, args, out rest);

                    // TargetUser has already told the sender about an unknown id; a known id with
                    // no text gets the usage line instead.
                    if (target != null && rest.Length == 0)
                        Reply(userobj, in_main, "\x000314Usage: #whisper <user_id> <text>");
                    else if (target != null)
                    {
                        // The target sees the whisper as an announce, and the sender gets an echo
                        // naming the target.
                        target.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket("\x000306[whisper] " + userobj.name + "> " + rest));
                        Reply(userobj, in_main, "\x000306[whisper to " + target.name + "] " + rest);
                    }
                    return true;

                case "google":
                    if (args.Length == 0)
                        Reply(userobj, in_main, "\x000314Usage: #google <query>");
                    else
                        Reply(userobj, in_main, "\x000314http://www.google.com/search?q=" + Uri.EscapeDataString(args));
                    return true;

                case "customname":
                case "uncustomname":
                    if (!Settings.customname)
                    {
                        Reply(userobj, in_main, "\x000314Custom names are disabled");
                        return true;
                    }

                    target = TargetUser(userobj, in_main, args, out rest);

                    if (target == null)
                        return true;

                    // uncustomname needs only the id; customname also needs the name after it,
                    // which is stored with a "> " suffix.
                    if (command == "uncustomname")
                        NameHelpers.RemoveCustomName(target);
                    else if (rest.Length == 0)
                    {
                        Reply(userobj, in_main, "\x000314Usage: #customname <user_id> <custom_name>");
                        return true;
                    }
                    else
                    {
                        target.customname_text = rest + "> ";
                        NameHelpers.AddCustomName(target);
                    }

                    // Applied in both cases; the reply reads target.customname afterwards to say
                    // which state the user ended up in.
                    NameHelpers.SetCustomName(target);
                    Reply(userobj, in_main, "\x000314" + target.name + (target.customname ? " is now known as " + rest : " has no custom name"));
                    return true;

                case "locate":
                    ListUsers(userobj, in_main, true);
                    return true;

                case "pmblock":
                    if (args != "on" && args != "off")
                    {
                        Reply(userobj, in_main, "\x000314Usage: #pmblock <on | off>");
                        return true;
                    }

                    // Remove followed by Add keeps each name in Settings.pm_block at most once,
                    // and the list is saved right away.
                    Settings.pm_block.Remove(userobj.name);
                    if (args == "on") Settings.pm_block.Add(userobj.name);
                    Settings.Save();
                    Reply(userobj, in_main, "\x000314PM block is " + args);
                    return true;

                case "c4":
                    // The game the sender plays in, as either player, or null if there is none.
                    Connect4 game = c4_sessions.Find(x => (x.player1.id == userobj.id || x.player2.id == userobj.id));

                    if (args == "stop")
                    {
                        // Stopping needs both the sender's flag and a game; the session is dropped
                        // before the players are freed.
                        if (!userobj.connect4 || game == null)
                        {
                            Reply(userobj, in_main, "\x000314You are not playing connect 4");
                            return true;
                        }

                        c4_sessions.Remove(game);
                        UserPool.Broadcast(game.vroom, ServerOutboundPackets.AnnoucePacket("\x000314--- " + userobj.name + " has ended the game"));

                        // Each player is freed and sent back to vroom 0 unless already there.
                        foreach (UserObject player in new UserObject[] { game.player1, game.player2 })
                        {
                            player.connect4 = false;
                            if (player.vroom != 0) OnVroomJoin(player, 0);
                        }
                        return true;
                    }

                    if (userobj.connect4)
                    {
                        Reply(userobj, in_main, "\x000314You are already playing connect 4");
                        return true;
                    }

                    target = TargetUser(userobj, in_main, args, out rest);

                    if (target == null)
                        return true;

                    // Playing oneself, or someone already in a game, is refused.
                    if (target.id == userobj.id || target.connect4)
                    {
                        Reply(userobj, in_main, "\x000314" + target.name + " can't play now");
                        return true;
                    }

                    ushort free = 1;

                    // Searches upward from 1 for a vroom that is not locked, not used by another
                    // game and holds no user; for example, with vroom 1 locked and a user in vroom
                    // 2, the game gets vroom 3.
                    while (Settings.locked_vrooms.Contains(free) || c4_sessions.Exists(x => x.vroom == free) || Array.Exists(UserPool.Users, x => x.IsSet() && x.vroom == free))
                        free++;

                    game = new Connect4(userobj, target, free);
                    c4_sessions.Add(game);
                    // Both flags are set before the moves, and the challenger plays X and moves
                    // first.
                    userobj.connect4 = true;
                    target.connect4 = true;
                    OnVroomJoin(userobj, free);
                    OnVroomJoin(target, free);
                    game.Draw(userobj.name + " (X) against " + target.name + " (O): type a column number, " + userobj.name + " to play");
                    return true;
            }

            return false;
        }

        // #info (main), #pminfo (PM) and #locate (only users outside vroom 0): id, name and vroom of each user
        private void ListUsers(UserObject userobj, bool in_main, bool vrooms_only)
        {
            Reply(userobj, in_main, "\x000314" + (vrooms_only ? "Users in vrooms:" : "Users in the room:"));

            // Each listed user costs one reply; cloaked users appear only to hosts, and #locate
            // leaves out vroom 0.
            foreach (UserObject c in UserPool.Users)
                if (c.IsSet() && c.logged_in && (!c.cloaked || userobj.host) && (!vrooms_only || c.vroom != 0))
                    Reply(userobj, in_main, "\x000314" + c.id + "  " + c.name + "  [vroom " + c.vroom + "]");
        }
    }
}
