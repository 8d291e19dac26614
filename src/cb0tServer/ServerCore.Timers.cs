/*
 * Sends the room's periodic broadcasts: dynamic topics and a rotating url, room statistics, and
 * the topic resend used by commands that change topics.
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
        // every CoreSettings.dint seconds: the dynamic topic anew, and the next dynamic url
        private void OnDynamicTimer()
        {
            if (Settings.dtopic)
                SendTopics();

            DynamicUrlItem[] urls = DynamicUrls.GetUrls();

            if (Settings.durl && urls.Length > 0)
            {
                // The position wraps when it reaches the end or the list has shrunk. With three
                // urls, successive calls send 0, 1, 2, then 0 again.
                if (dyn_url_position >= urls.Length)
                    dyn_url_position = 0;

                UserPool.Broadcast(ServerOutboundPackets.UrlPacket(urls[dyn_url_position].message, urls[dyn_url_position].address));
                dyn_url_position++;
            }
        }

        // every 20 minutes while Settings.room_info
        private void OnRoomInfo()
        {
            // Uptime is split into day, hour and minute parts, so 26 hours 5 minutes reads as 1
            // days 2 hours 5 minutes.
            TimeSpan up = DateTime.Now - Stats.StartTime;

            UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000314room info: " + UserPool.UserCount() + " users, peak " +
                Stats.PeakUserCount + ", uptime " + up.Days + " days " + up.Hours + " hours " + up.Minutes + " minutes"));

            if (!String.IsNullOrEmpty(Settings.status_msg))
                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000314host status: " + Settings.status_msg));
        }

        // each user's topic as OnJoin gives it
        private void SendTopics()
        {
            foreach (UserObject user in UserPool.Users)
                if (user.IsSet() && user.logged_in)
                    user.SendOutboundPacket(ServerOutboundPackets.TopicFirstPacket(Settings.dtopic ? Helpers.DTopic(user) : Topics.GetTopic(user)));
        }
    }
}
