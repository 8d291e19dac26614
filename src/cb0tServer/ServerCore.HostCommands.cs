/*
 * Handles the host-only chat commands. A command is claimed only if it is in host_commands,
 * refused for anyone not flagged host, and otherwise parsed and run in one switch. Commands that
 * act on a user first resolve a target. For grant and addautologin they also read a level of 1 to
 * 4 from the rest of the arguments. The cases then change bans, muzzles, auto logins, admin rights
 * or room settings. The host... commands write to AdminLog with a second argument of true and send
 * no reply on success, while most others answer the caller through Reply.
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
        /// <summary>
        /// Membership here is what lets HostCommand claim a command. A name missing from the list
        /// falls through to the caller's other handlers. Each listed name needs a case in the
        /// switch below, or it would be swallowed with no effect.
        /// </summary>
        private static string[] host_commands = { "hostclone", "hostkill", "hostban", "hostunban", "hostcbans", "hostmuzzle", "hostunmuzzle",
            "loadmotd", "loadtemplate", "addautologin", "remautologin", "autologins", "grant", "ungrant", "enableadmins", "disableadmins",
            "status", "cloak", "pmroom", "history" };

        // Host commands: hosts only, no level checks. The discreet ones (host...) tell no one and go to the log file only.
        private bool HostCommand(UserObject userobj, string command, string args, bool in_main)
        {
            // Returning false tells the caller this is not a host command, so it can try other
            // handlers; every path after this returns true.
            if (Array.IndexOf(host_commands, command) < 0)
                return false;

            // A non-host still gets true, so after the refusal the command is not passed on to
            // another handler.
            if (!userobj.host)
            {
                Reply(userobj, in_main, "\x000314You are not allowed to use this command");
                return true;
            }

            UserObject target = null;
            string rest;
            byte level = 0;
            int id;

            // These commands need a user. A null target returns early, so target is non-null in
            // their cases below.
            if (command == "hostclone" || command == "hostkill" || command == "hostban" || command == "hostmuzzle" || command == "hostunmuzzle"
                || command == "addautologin" || command == "grant" || command == "ungrant")
            {
                target = TargetUser(userobj, in_main, args, out rest);

                if (target == null)
                    return true;

                // Only grant and addautologin read a level; for ungrant the level stays 0.
                // Example: "3" parses and passes, while "0", "5" or "x" are refused.
                if ((command == "addautologin" || command == "grant") && (!byte.TryParse(rest, out level) || level < 1 || level > 4))
                {
                    Reply(userobj, in_main, "\x000314Level must be 1 to 4");
                    return true;
                }
            }
            else
                rest = args;

            switch (command)
            {
                case "hostclone":
                    // Sends a public text in the target's vroom under the target's name, so the
                    // room sees it as said by that user.
                    UserPool.Broadcast(target.vroom, ServerOutboundPackets.PublicTextPacket(target.name, rest));
                    AdminLog.WriteLine(userobj.name + " hostcloned " + target.name + ": " + rest, true);
                    break;

                case "hostkill":
                    // The socket is closed and OnPart run directly, and the part and kick counters
                    // are raised by hand, as on the other kick paths.
                    target.Disconnect();
                    OnPart(target);
                    Stats.UsersParted++;
                    Stats.KickedUsers++;
                    AdminLog.WriteLine(userobj.name + " hostkilled " + target.name, true);
                    break;

                case "hostban":
                    // The ban record is built from the target's name and physical_ip before the
                    // target is disconnected.
                    banstats.Add(target.name + " [" + target.physical_ip.ToString() + "] was banned by " + userobj.name);
                    Bans.AddBan(target);
                    target.Disconnect();
                    OnPart(target);
                    Stats.UsersParted++;
                    Stats.BannedUsers++;
                    Stats.KickedUsers++;
                    AdminLog.WriteLine(userobj.name + " hostbanned " + target.name, true);
                    break;

                case "hostunban":
                    // A non-numeric id skips RemoveBan and gets the same "Unknown ban id" reply as
                    // an id RemoveBan does not find. Success writes only to the log.
                    string name = int.TryParse(args, out id) ? Bans.RemoveBan(id) : null;

                    if (name == null)
                        Reply(userobj, in_main, "\x000314Unknown ban id: " + args);
                    else
                        AdminLog.WriteLine(userobj.name + " hostunbanned " + name, true);
                    break;

                case "hostcbans":
                    Bans.ClearBans();
                    RangeBans.ClearBans();
                    Muzzles.ClearMuzzles();

                    // After the muzzle list is cleared, the muzzled flag is reset on each user in
                    // the pool, so users already online are unmuzzled too.
                    foreach (UserObject c in UserPool.Users)
                        c.muzzled = false;

                    AdminLog.WriteLine(userobj.name + " hostcleared the ban list", true);
                    break;

                case "hostmuzzle":
                    Muzzles.AddMuzzle(target);
                    target.muzzled = true;
                    AdminLog.WriteLine(userobj.name + " hostmuzzled " + target.name, true);
                    break;

                case "hostunmuzzle":
                    Muzzles.RemoveMuzzle(target);
                    target.muzzled = false;
                    AdminLog.WriteLine(userobj.name + " hostunmuzzled " + target.name, true);
                    break;

                case "loadmotd":
                    MOTD.LoadMotd();
                    Reply(userobj, in_main, "\x000314Message of the day reloaded");
                    break;

                case "loadtemplate":
                    StringTemplate.LoadTemplate();
                    Reply(userobj, in_main, "\x000314Template reloaded");
                    break;

                case "addautologin":
                    AutoLogin.AddLogin(target, level);
                    Reply(userobj, in_main, "\x000314" + target.name + " added to auto login with level " + rest);
                    break;

                case "remautologin":
                    // As with hostunban, a non-numeric id is reported as unknown.
                    string login = int.TryParse(args, out id) ? AutoLogin.RemoveLogin(id) : null;
                    Reply(userobj, in_main, "\x000314" + (login == null ? "Unknown login id: " + args : login + " removed from auto login"));
                    break;

                case "autologins":
                    AutoLoginItem[] logins = AutoLogin.GetLogins();

                    for (int i = 0; i < logins.Length; i++)
                        Reply(userobj, in_main, "\x000314" + i + " - " + logins[i].name + " [" + logins[i].ip + "] level " + logins[i].level);

                    if (logins.Length == 0)
                        Reply(userobj, in_main, "\x000314No auto logins");
                    break;

                case "grant":
                case "ungrant":
                    // grant sets admin and the parsed level. ungrant clears admin and, with level
                    // still 0, sets the level to 0. OnAdminStatusChanged is then called with the
                    // target.
                    target.admin = command == "grant";
                    target.level = level;
                    OnAdminStatusChanged(target);
                    break;

                case "enableadmins":
                case "disableadmins":
                    // Both names share one case, and the flag is saved to settings at once.
                    Settings.admins = command == "enableadmins";
                    Settings.Save();
                    Reply(userobj, in_main, "\x000314Admin system " + (Settings.admins ? "enabled" : "disabled"));
                    break;

                case "status":
                    // Any argument text, empty included, becomes the status and is saved.
                    Settings.status_msg = args;
                    Settings.Save();
                    Reply(userobj, in_main, "\x000314Status set to: " + args);
                    break;

                case "cloak":
                    // Only "on" or "off", in any case, is accepted; anything else returns true
                    // with no reply. The change applies to the caller, not to a target.
                    if (args.ToLower() != "on" && args.ToLower() != "off")
                        return true;

                    userobj.cloaked = args.ToLower() == "on";
                    OnCloakStatusChanged(userobj);
                    Reply(userobj, in_main, "\x000314Cloak " + args.ToLower());
                    break;

                case "pmroom":
                    // Broadcast is called without a vroom, so every user gets a PM from the room
                    // bot name.
                    UserPool.Broadcast(ServerOutboundPackets.PMPacket(CoreSettings.room_bot, args));
                    break;

                case "history":
                    if (args.ToLower() != "on" && args.ToLower() != "off")
                        return true;

                    // Unlike status and the admin switch, this flag is set without Settings.Save.
                    ChatHistory.enabled = args.ToLower() == "on";
                    Reply(userobj, in_main, "\x000314Chat history " + args.ToLower());
                    break;
            }

            return true;
        }
    }
}
