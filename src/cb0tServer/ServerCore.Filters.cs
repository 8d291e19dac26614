/*
 * Applies the configured word filters to a chat line in two passes. OnWordFilterBefore runs before
 * the line goes out and returns the text to send, where an empty string means the line is stopped.
 * OnWordFilterAfter runs once the line was sent and adds the filters' own replies. Both match each
 * trigger case-insensitively as a substring of the line with colors stripped.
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
        // after a line was sent: the word filter's announce, pm and clone replies to it
        private void OnWordFilterAfter(UserObject userobj, string text)
        {
            // Computed once, since the text does not change in this loop.
            string stripped = Helpers.StripColors(text).ToUpper();

            // Every matching filter fires, so one line can produce several replies.
            foreach (FilterItem item in WordFilters.GetFilters())
            {
                if (stripped.IndexOf(item.trigger.ToUpper()) <= -1)
                    continue;

                string reply = item.args.Replace("+n", userobj.name).Replace("+ip", userobj.physical_ip.ToString());

                // Unknown types do nothing. Announce and clone reach only the sender's vroom, with
                // clone sent as public text under the sender's name; pm reaches only the sender,
                // from the room bot.
                switch (item.type)
                {
                    case "announce":
                        UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.AnnoucePacket(reply));
                        break;

                    case "pm":
                        userobj.SendOutboundPacket(ServerOutboundPackets.PMPacket(CoreSettings.room_bot, reply));
                        break;

                    case "clone":
                        UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.PublicTextPacket(userobj.name, reply));
                        break;
                }
            }
        }

        // before a line is sent: censor and replace change it, kill, ban and muzzle stop it (empty result)
        private string OnWordFilterBefore(UserObject userobj, string text)
        {
            // Filters run in list order. The first matching kill, ban, muzzle or censor ends the
            // loop, while replace edits the text and goes on, so later triggers are tested against
            // the replaced text.
            foreach (FilterItem item in WordFilters.GetFilters())
            {
                if (Helpers.StripColors(text).ToUpper().IndexOf(item.trigger.ToUpper()) <= -1)
                    continue;

                switch (item.type)
                {
                    case "kill":
                        // continue leaves the switch and moves on to the next filter, so a filter
                        // never kicks, bans or muzzles admins or hosts, though censor and replace
                        // still apply to them.
                        if (userobj.admin || userobj.host)
                            continue;
                        UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket(StringTemplate.GetString(45).Replace("+n", userobj.name)));
                        userobj.Disconnect();
                        this.OnPart(userobj);
                        Stats.UsersParted++;
                        Stats.KickedUsers++;
                        AdminLog.WriteLine(userobj.name + " was kicked for typing " + item.trigger);
                        return "";

                    case "ban":
                        if (userobj.admin || userobj.host)
                            continue;
                        UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket(StringTemplate.GetString(46).Replace("+n", userobj.name)));
                        this.banstats.Add(userobj.name + " [" + userobj.physical_ip.ToString() + "] was banned by the word filter");
                        Bans.AddBan(userobj);
                        userobj.Disconnect();
                        this.OnPart(userobj);
                        Stats.UsersParted++;
                        Stats.BannedUsers++;
                        Stats.KickedUsers++;
                        AdminLog.WriteLine(userobj.name + " was banned for typing " + item.trigger);
                        return "";

                    case "muzzle":
                        if (userobj.admin || userobj.host)
                            continue;
                        UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.AnnoucePacket("\x000314" + userobj.name + " has been muzzled by the word filter"));
                        userobj.muzzled = true;
                        Muzzles.AddMuzzle(userobj);
                        AdminLog.WriteLine(userobj.name + " was muzzled for typing " + item.trigger);
                        return "";

                    case "censor":
                        return "";

                    case "replace":
                        // Escaping makes the trigger literal, and doubling $ stops the replacement
                        // from being read as group references; case is ignored, as in the match.
                        text = Regex.Replace(text, Regex.Escape(item.trigger), item.args.Replace("$", "$$"), RegexOptions.IgnoreCase);
                        break;
                }
            }

            return text;
        }
    }
}
