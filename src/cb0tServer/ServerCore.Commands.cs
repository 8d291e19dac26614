using System;

namespace cb0tServer
{
    public partial class ServerCore
    {
        // A command typed in the main chat (in_main) or sent in a PM to the bot, without its # or /.
        private void OnCommand(UserObject userobj, string text, bool in_main)
        {
            string command = text;
            string args = String.Empty;
            int space = text.IndexOf(' ');

            if (space > -1)
            {
                command = text.Substring(0, space);
                args = text.Substring(space + 1).Trim();
            }

            command = command.ToLower();

            SCASPool.Broadcast(SCASOutboundPackets.CommandText(userobj.name + "> #" + text));

            if (!in_main && userobj.host)
                SCASPool.Broadcast(SCASOutboundPackets.HostPM(userobj, text));

            if (GlobalCommand(userobj, command, args, in_main)) return;
            if (AdminCommand(userobj, command, args, in_main)) return;
            if (RoomCommand(userobj, command, args, in_main)) return;
            if (HostCommand(userobj, command, args, in_main)) return;
            if (LinkCommand(userobj, command, args, in_main)) return;
            if (LookupCommand(userobj, command, args, in_main)) return;
            UdpCommand(userobj, command, args, in_main);
        }

        // A command's answer to the one who typed it: an announce in the main chat, else a PM from the bot.
        private void Reply(UserObject userobj, bool in_main, string text)
        {
            if (in_main)
                userobj.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket(text));
            else
                userobj.SendOutboundPacket(ServerOutboundPackets.PMPacket(CoreSettings.room_bot, text));
        }

        // Admin commands need the admin or host flag and at least the command's level; others are told no.
        private bool Allowed(UserObject userobj, bool in_main, CommandLevels.LevelCodes code)
        {
            if ((userobj.admin || userobj.host) && userobj.level >= CommandLevels.GetLevel(code))
                return true;

            Reply(userobj, in_main, "\x000314You are not allowed to use this command");
            return false;
        }

        // The logged-in user whose id starts args; rest is what follows it. Unknown ids are told.
        private UserObject TargetUser(UserObject userobj, bool in_main, string args, out string rest)
        {
            string[] parts = args.Split(new char[] { ' ' }, 2);
            ushort id;
            UserObject target = null;
            rest = parts.Length > 1 ? parts[1].Trim() : String.Empty;

            if (ushort.TryParse(parts[0], out id))
                target = UserPool.GetUserById(id);

            if (target == null)
                Reply(userobj, in_main, "\x000314Unknown user id: " + parts[0]);

            return target;
        }
    }
}
