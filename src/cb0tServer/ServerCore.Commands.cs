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
    }
}
