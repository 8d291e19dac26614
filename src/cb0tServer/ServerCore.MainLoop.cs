/*
 * Runs the server's single polling loop. Work resets the user and SCAS slot pools, loads the
 * stored lists and settings, and binds three sockets: the room TCP port, a UDP listener on the
 * same port, and a loopback-only TCP port one above it. It then loops until terminate is set. Each
 * pass accepts at most one pending connection per TCP listener. ServiceClientSockets,
 * ServiceSCASSockets and ServiceLinkSocket then read the bytes available and parse at most one
 * frame per connection: a two-byte length read with BitConverter, a one-byte type, then that many
 * payload bytes. All periodic tasks compare the shared time_now, in Unix seconds, against their
 * own last-run values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;

using ZLib;
using Ares;
using Ares.PacketHandlers;
using Ares.ServerComponents;

namespace cb0tServer
{
    public partial class ServerCore
    {
        /// <summary>
        /// Blocks the calling thread for the server's lifetime and returns only when terminate is
        /// seen or a listener fails to bind; the service methods read the time_now it refreshes
        /// each pass.
        /// </summary>
        private void Work()
        {
            Int32 last_timer; Int32 last_tor_update;

            Int32 x;

            // Every slot gets a parameterless object before any socket is accepted, so the foreach
            // loops in the service methods never call IsSet on a null slot.
            for (x = 0; x < UserPool.Users.Length; x++)
                UserPool.Users[x] = new UserObject(); // wipe all user slots
            for (x = 0; x < SCASPool.scas_items.Length; x++)
                SCASPool.scas_items[x] = new SCASObject(); // wipe all scas slots

            banstats.Clear();

            website = new WebServer();

            ChatHistory.Init();
            Greetings.Load();
            Settings.Load();
            NameHelpers.LoadCustomNames();
            AutoLogin.LoadAutoLogins();
            Bans.LoadBans();
            Captcha.LoadGuids();
            RangeBans.LoadBans();
            LinkAllowList.Load();
            Whowas.Clear();
            Topics.LoadTopics();
            UrlTag.LoadUrlTag();
            DynamicUrls.Load();
            WordFilters.LoadFilters();
            FileFilters.LoadFilters();
            JoinFilters.LoadFilters();
            PMFilters.LoadFilters();
            IdleMonitoring.Clear();
            Stats.Clear();
            MOTD.LoadMotd();
            Quotes.Load();
            StringTemplate.LoadTemplate();
            Muzzles.ClearMuzzles();
            Kiddys.ClearKiddys();
            Lowers.ClearLowers();

            // LoadRooms reports whether a room list came from disk; when it is false the list is
            // fetched instead, and udp_got_servers then gates UDP servicing, list expiry, room
            // pushing and saving in the loop.
            udp_got_servers = LoadRooms();

            if (udp_got_servers)
            {
                OtherLogs.WriteCacheLog("UDP GCache Loaded From Disk!");
            }
            else
            {
                DownloadServerListWorker();
            }

            // Binds every interface on room_port; a failed bind shows a message and ends Work
            // before the loop starts, so nothing is accepted.
            main_socket = new TcpListener(new IPEndPoint(IPAddress.Any, CoreSettings.room_port));
            try
            {
                main_socket.Start();
            }
            catch
            {
                MessageBox.Show("CRITICAL ERROR: UNABLE TO BIND PORT " + CoreSettings.room_port);
                return;
            }

            udp_ep = new IPEndPoint(CoreSettings.UDPAddress, CoreSettings.room_port);
            try
            {
                udp_listener = new UdpClient(udp_ep);
            }
            catch
            {
                MessageBox.Show("CRITICAL ERROR: UNABLE TO BIND UDP LISTENER");
                return;
            }

            // Binds only the loopback address one port above the room port, so a room port of 5000
            // gives 5000 + 1 = 5001; peers are checked for a loopback address again when accepted.
            scas_socket = new TcpListener(new IPEndPoint(IPAddress.Loopback, CoreSettings.room_port + 1));
            try
            {
                scas_socket.Start();
            }
            catch
            {
                MessageBox.Show("CRITICAL ERROR: UNABLE TO BIND PORT " + (CoreSettings.room_port + 1));
                return;
            }

            Thread.Sleep(1000);

            time_now = (Int32)Helpers.UnixTime();

            // Every timer starts at the current time, so each task first runs only after its own
            // interval has passed, not at startup.
            last_timer = time_now; // 30 second timer
            // Starting 17950 seconds back makes the 18000-second check below pass about 51 seconds
            // after startup, so tor.Update runs soon after launch and then about every five hours.
            last_tor_update = time_now - 17950; // 5 hour timer

            Int32 last_muzzle_check = time_now; // mute timeout check
            Int32 last_room_push = time_now; // room list push
            Int32 last_second_tick = time_now; // dns, quiz and ban clearing check - 1 second
            Int32 last_captcha_save = time_now; // captcha save - 30 mins

            Int32 last_gcache_save = time_now; // gcache save - 15 mins

            Int32 last_flood_clear = time_now; // clear texterflood and gcache expiration - 60 seconds
            Int32 last_dynamic_timer = time_now; // dynamic cmd timer

            Int32 last_room_info = time_now; // room info - 20 minutes

            Int32 last_ban_clear = time_now; // clear banned list - user specified

            if (WebServerSettings.enabled)
                website.Init(WebServerSettings.port);

            // Sockets are polled through Pending and Available rather than waited on, and each
            // pass ends with a 40 ms sleep, so the loop runs at most about 1000 / 40 = 25 passes
            // per second.
            while (true)
            {
                time_now = (Int32)Helpers.UnixTime();

                // Checked once per pass, so a stop request is seen after at most one sleep plus
                // the work of the pass in progress.
                if (terminate)
                    break;

                if (main_socket.Pending()) // see if a new client wants to connect to us
                {
                    Socket s = main_socket.AcceptSocket();

                    Boolean accept = false;
                    // While the firewall test is open, a TCP connection from any address in
                    // udp_firewall_checkers completes it; only the first match counts, and the
                    // checker list is emptied so later connections from those addresses become
                    // normal users.
                    if (!udp_firewall_check_complete)
                    {
                        for (Int32 y = 0; y < udp_firewall_checkers.Count; y++)
                        {
                            if (udp_firewall_checkers[y].Equals(((IPEndPoint)s.RemoteEndPoint).Address))
                            {
                                accept = true;

                                udp_firewall_check_complete = true;

                                udp_firewall_checkers.Clear();

                                OtherLogs.WriteCacheLog("TCP Firewall Test Passed! :-)");

                                try
                                {
                                    // The test connection is shut and closed rather than given a
                                    // user slot; the log line records the test as passed.
                                    s.Disconnect(false);
                                }
                                catch { }
                                s.Close();

                                break;
                            }
                        }
                    }

                    if (!accept)
                    {
                        // A negative slot id means no free slot, and the socket is closed at once
                        // without creating a user.
                        Int32 slot_id = UserPool.GetNextAvailableSocketId();

                        if (slot_id > -1)
                        {
                            UserPool.Users[slot_id] = new UserObject(s, slot_id, time_now);
                            // Seeding last_update_time starts the 300-second idle limit in
                            // ServiceClientSockets from the moment of accept.
                            UserPool.Users[slot_id].last_update_time = time_now;
                        }
                        else
                        {
                            try { s.Disconnect(false); }
                            catch { }
                            s.Close();
                        }
                    }
                }

                if (scas_socket.Pending())
                {
                    Socket s = scas_socket.AcceptSocket();
                    Int32 slot_id = SCASPool.GetNextAvailableSocketId();

                    // A SCAS connection is kept only when a slot is free and the peer address
                    // equals IPAddress.Loopback; every other connection is shut and closed.
                    if ((slot_id > -1) && (((IPEndPoint)s.RemoteEndPoint).Address.Equals(IPAddress.Loopback)))
                        SCASPool.scas_items[slot_id] = new SCASObject(s, slot_id, time_now);
                    else
                    {
                        try { s.Disconnect(false); }
                        catch { }
                        s.Close();
                    }
                }

                // Order per pass: user sockets, then SCAS sockets, then the room link if one is
                // set, then UDP traffic only while listed and a room list is held.
                ServiceClientSockets();
                ServiceSCASSockets();
                if (link_client.IsSet())
                    ServiceLinkSocket();

                if (CoreSettings.show_on_list && udp_got_servers)
                    ServiceUDPListener();

                // Fires once time_now exceeds the last run by more than CoreSettings.dint seconds;
                // with dint at 10 and a last run at 100, the next run comes at 111.
                if (time_now > (last_dynamic_timer + CoreSettings.dint))
                {
                    last_dynamic_timer = time_now;

                    OnDynamicTimer();
                }

                // The strict comparison means a tick at 100 runs again once time_now reaches 102.
                if (time_now > (last_second_tick + 1))
                {
                    last_second_tick = time_now;

                    // Logged-in clients whose dns_value has been filled get OnDnsAfter once;
                    // got_dns is set first so later ticks skip them.
                    foreach (UserObject client in UserPool.Users)
                        if (client.IsSet() && client.logged_in && (!client.got_dns) && (!String.IsNullOrEmpty(client.dns_value)))
                        {
                            client.got_dns = true;
                            OnDnsAfter(client);
                        }

                    QuizOnTimer();

                    // clear bans here if needed
                    if (CoreSettings.clear_ban_enabled)
                    {
                        // The interval setting is in hours and is converted to seconds here, so 6
                        // becomes 6 * 60 * 60 = 21600.
                        Int32 clr_interval = CoreSettings.clear_ban_interval;
                        clr_interval *= 60;
                        clr_interval *= 60;

                        if ((last_ban_clear + clr_interval) < time_now)
                        {
                            last_ban_clear = time_now;

                            Muzzles.ClearMuzzles();
                            Bans.ClearBans();
                            RangeBans.ClearBans();
                            Kiddys.ClearKiddys();
                            Lowers.ClearLowers();
                            PMessages.Clear();

                            // The per-user flags are cleared on every slot, empty or not, to match
                            // the Muzzles, Kiddys and Lowers lists emptied just above.
                            foreach (UserObject c in UserPool.Users)
                            {
                                c.muzzled = false;
                                c.kiddied = false;
                                c.lowered = false;
                            }

                            UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket(StringTemplate.GetString(131)));
                        }
                    }
                }

                if (time_now > (last_timer + 30))
                {
                    last_timer = time_now;

                    OnTimer();
                }

                if (time_now > (last_tor_update + 18000))
                {
                    last_tor_update = time_now;
                    tor.Update();
                }

                // Runs on every new second, but only while Settings.mtimeout is above zero.
                if (time_now > (last_muzzle_check) && (Settings.mtimeout > 0))
                {
                    last_muzzle_check = time_now;
                    Muzzles.CheckTimeouts();
                }

                // The timer advances even when room_info is off, so turning it on waits for the
                // next 1200-second mark instead of firing at once.
                if (time_now > (last_room_info + 1200))
                {
                    last_room_info = time_now;
                    if (Settings.room_info)
                        OnRoomInfo();
                }

                if (time_now > (last_captcha_save + 1800))
                {
                    last_captcha_save = time_now;
                    Captcha.SaveGuids();
                }

                // Runs once per new second: stale firewall tests are expired, then the room is
                // pushed if the firewall test is complete, or another test is started if it is
                // not.
                if (time_now > (last_room_push))
                {
                    last_room_push = time_now;

                    if (CoreSettings.show_on_list)
                    {
                        ExpireFirewallTests();

                        if (udp_got_servers)
                        {
                            if (udp_firewall_check_complete)
                                PushMyRoom();
                            else
                                CheckFirewall();
                        }
                    }
                }

                // Text flood counters are cleared every 60 seconds, and the room list is expired
                // at the same rate while listed with a list held.
                if (time_now > last_flood_clear + 60)
                {
                    last_flood_clear = time_now;

                    Helpers.ClearTextFloods();

                    if (CoreSettings.show_on_list)
                    {
                        if (udp_got_servers)
                            ExpireList();
                    }
                }

                // Every 900 seconds, the room list is saved if the firewall test has passed, or a
                // new list is downloaded if none is held yet.
                if (time_now > (last_gcache_save + 900))
                {
                    last_gcache_save = time_now;

                    if (CoreSettings.show_on_list)
                    {
                        if (udp_got_servers)
                        {
                            if (udp_firewall_check_complete)
                                SaveRooms(false);
                            else
                            {
                                // After one 15-minute period without a passing test, the test is
                                // marked complete anyway, so the per-second branch switches from
                                // CheckFirewall to PushMyRoom and rooms are saved from the next
                                // period on.
                                OtherLogs.WriteCacheLog("TCP firewall test failed or no servers were available to perform test!");
                                udp_firewall_check_complete = true;
                            }
                        }
                        else
                            DownloadServerListWorker();

                    }
                }

                Thread.Sleep(40);
            }
        }

        /// <summary>
        /// Runs the outgoing room link. It allows 15 seconds for the connect and 15 more for the
        /// handshake, sends a pong when nothing has been sent for 60 seconds, and drops the link
        /// after 180 seconds with nothing received. It then reads available bytes and parses at
        /// most one frame per call.
        /// </summary>
        private void ServiceLinkSocket()
        {
            // first, need to check if we're connected..
            if ((link_client.mode == LinkClient.DialMode.Connect) && (!link_client.Connected))
            {
                if (time_now > (link_client.session_spawn_time + 15))
                {
                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\u000314link error: unable to connect!"));
                    link_client.Disconnect();
                    return;
                }
                else if (link_client.socket.Poll(0, System.Net.Sockets.SelectMode.SelectWrite))
                {
                    link_client.Connected = true;
                    link_client.session_spawn_time = time_now;
                }
            }

            if (link_client.Connected)
            {
                link_client.DispatchOutboundPackets();

                if ((!link_client.logged_in))
                {
                    if (time_now > (link_client.session_spawn_time + 15))
                    {
                        UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\u000314link error: taking too long to handshake!"));
                        UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\u000314room link: disconnected"));
                        link_client.Disconnect();
                        return;
                    }
                }

                if (time_now > (link_client.last_update_received_time + 180))
                {
                    // PartAndDisconnect runs before the announcements are broadcast to local
                    // users.
                    link_client.PartAndDisconnect();
                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\u000314link error: ping timeout!"));
                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\u000314room link: disconnected"));
                    return;
                }

                if (time_now > (link_client.last_update_sent_time + 60))
                {
                    link_client.last_update_sent_time = time_now;
                    link_client.SendOutboundPacket(ServerOutboundPackets.LinkPongPacket());
                }

                // Reads at most 8192 bytes of what is Available; an exception leaves r at 0 and is
                // treated as a failed read below.
                Byte[] buffer = new Byte[8192];
                SocketError error = SocketError.Success;

                Int32 r = 0;
                Int32 av_size;
                try
                {
                    av_size = link_client.socket.Available;

                    if (av_size > 8192)
                        av_size = 8192;

                    r = link_client.socket.Receive(buffer, 0, av_size, SocketFlags.None, out error);
                }
                catch { }

                // A WouldBlock result resets the counter, and any other zero-byte read counts; the
                // post-increment compare ends the link on the fifth such read in a row (zeros
                // going 0, 1, 2, 3, then 4 > 3).
                if (r == 0)
                {
                    if (error == SocketError.WouldBlock)
                        link_client.zeros = 0;
                    else if (link_client.zeros++ > 3)
                    {
                        link_client.PartAndDisconnect();
                        UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\u000314link error: linked room connection lost!"));
                        UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\u000314room link: disconnected"));
                        return; // disconnected
                    }
                }
                else
                {
                    link_client.zeros = 0;
                    Byte[] data = new Byte[r];

                    Array.Copy(buffer, 0, data, 0, data.Length);
                    link_client.AddReceivedBytes(data);

                    Stats.BytesReceived += (UInt64)r;
                }

                buffer = link_client.GetReceivedBytes();

                // Nothing is parsed until the buffer holds the three header bytes plus the
                // declared length; a partial frame stays buffered for later calls.
                if (buffer != null)
                {
                    UInt16 len = BitConverter.ToUInt16(buffer, 0);
                    Byte type = buffer[2];

                    if (buffer.Length >= (len + 3))
                    {
                        Byte[] data = new Byte[len];

                        Array.Copy(buffer, 3, data, 0, data.Length);
                        link_client.RemoveReceivedBytes((UInt16)(len + 3));

                        // A type 80 frame carries zlib data; the decompressed bytes go to the
                        // front of inbound_buffer, so the frames inside are parsed on the
                        // following calls before any bytes that arrived after them.
                        if (type == 80)
                        {
                            try { data = ZLib.Zlib.Decompress(data, false); }
                            catch { return; } // a corrupt compressed frame is dropped
                            link_client.inbound_buffer.InsertRange(0, data);
                            return;
                        }
                        else
                        {
                            // Frames with payloads over 4096 bytes have already been removed from
                            // the buffer, so they are dropped without processing.
                            if (len <= 4096)
                            {
                                try
                                {
                                    ProcessLinkPacket(type, new AresDataPacket(data));
                                }
                                catch (Exception e)
                                {
                                    // Any exception while handling a link packet tears down the
                                    // link and broadcasts the packet type, the exception source
                                    // and message, and the payload as space-separated decimal
                                    // bytes.
                                    link_client.PartAndDisconnect();
                                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\u000314link error: malicious packet detected! [type " + type + "]"));
                                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\u000314room link: disconnected"));
                                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("JIT: " + e.Source + ": " + e.Message));
                                    StringBuilder packet_data = new StringBuilder();

                                    foreach (Byte i in data)
                                        packet_data.Append(i + " ");

                                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("packet data: " + packet_data.ToString()));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles each local SCAS connection. Connections that are not logged in are closed after
        /// 15 seconds, and logged-in ones have their queued output sent. A declared length above
        /// 4096 closes the connection, as does any exception while processing a frame.
        /// </summary>
        private void ServiceSCASSockets()
        {
            foreach (SCASObject client in SCASPool.scas_items)
            {
                if (client.IsSet())
                {
                    if ((client.logged_in))
                            client.DispatchOutboundPackets();
                    else
                    {
                        if (time_now > (client.session_spawn_time + 15))
                        {
                            client.Disconnect();
                            continue;
                        }
                    }

                    Byte[] buffer = new Byte[8192];
                    SocketError error = SocketError.Success;

                    Int32 r = 0;
                    Int32 av_size;
                    try
                    {
                        av_size = client.socket.Available;

                        if (av_size > 8192)
                            av_size = 8192;

                        r = client.socket.Receive(buffer, 0, av_size, SocketFlags.None, out error);
                    }
                    catch { }

                    if (r == 0)
                    {
                        if (error == SocketError.WouldBlock)
                            client.receive_fails = 0;
                        else if (client.receive_fails++ > 2)
                        {
                            client.Disconnect();
                            continue;
                        }
                    }
                    else
                    {
                        client.receive_fails = 0;
                        Byte[] data = new Byte[r];

                        Array.Copy(buffer, 0, data, 0, data.Length);
                        client.AddReceivedBytes(data);
                    }

                    buffer = client.GetReceivedBytes();

                    if (buffer != null)
                    {
                        UInt16 len = BitConverter.ToUInt16(buffer, 0);

                        // The length is checked before the whole frame has arrived, so an
                        // oversized declaration closes the connection without waiting for its
                        // payload.
                        if (len > 4096)
                        {
                            client.Disconnect();
                            continue;
                        }

                        Byte type = buffer[2];

                        if (buffer.Length >= (len + 3))
                        {
                            Byte[] data = new Byte[len];

                            Array.Copy(buffer, 3, data, 0, data.Length);
                            client.RemoveReceivedBytes((UInt16)(len + 3));

                            try { ProcessReceivedSCASPacket(client, type, new AresDataPacket(data)); }
                            catch { client.Disconnect(); }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles every user slot. Clients that are not logged in are dropped after 15 seconds,
        /// and logged-in ones after 300 seconds without an update. Repeated failed reads, a
        /// declared length over 8192, type 2 after login, or an exception while processing also
        /// drop the client. Every drop of a logged-in client pairs Disconnect with OnPart and a
        /// UsersParted count, while a client that never logged in is only disconnected.
        /// </summary>
        private void ServiceClientSockets()
        {
            foreach (UserObject client in UserPool.Users)
            {
                if (client.IsSet())
                {
                    if ((client.logged_in))
                            client.DispatchOutboundPackets();
                    else
                    {
                        if (time_now > (client.session_spawn_time + 15))
                        {
                            client.Disconnect();
                            continue;
                        }
                    }

                    // last_update_time is seeded at accept; a logged-in client with no update for
                    // 300 seconds is parted.
                    if (time_now > (client.last_update_time + 300))
                    {
                        if (client.logged_in)
                        {
                            client.Disconnect();
                            OnPart(client);
                            Stats.UsersParted++;
                        }
                    }

                    Byte[] buffer = new Byte[8192];
                    SocketError error = SocketError.Success;

                    Int32 r = 0;
                    Int32 av_size;
                    try
                    {
                        av_size = client.socket.Available;

                        if (av_size > 8192)
                            av_size = 8192;

                        r = client.socket.Receive(buffer, 0, av_size, SocketFlags.None, out error);
                    }
                    catch { }

                    if (r == 0)
                    {
                        if (error == SocketError.WouldBlock)
                            client.receive_fails = 0;
                        else if (client.receive_fails++ > 2)
                        {
                            if (client.logged_in)
                            {
                                client.Disconnect();
                                OnPart(client);
                                Stats.UsersParted++;
                                continue;
                            }
                            else
                            {
                                client.Disconnect();
                                continue;
                            }
                        }
                    }
                    else
                    {
                        client.receive_fails = 0;
                        Byte[] data = new Byte[r];

                        Array.Copy(buffer, 0, data, 0, data.Length);
                        client.AddReceivedBytes(data);

                        Stats.BytesReceived += (UInt64)r;
                    }

                    buffer = client.GetReceivedBytes();

                    if (buffer != null)
                    {
                        UInt16 len = BitConverter.ToUInt16(buffer, 0);

                        // Checked as soon as the header is buffered, so a client declaring more
                        // than 8192 bytes is dropped without its payload being awaited.
                        if (len > 8192)
                        {
                            if (client.logged_in)
                            {
                                client.Disconnect();
                                OnPart(client);
                                Stats.UsersParted++;
                                continue;
                            }
                            else
                            {
                                client.Disconnect();
                                continue;
                            }
                        }

                        Byte type = buffer[2];

                        if (buffer.Length >= (len + 3)) // need 1 byte type and 2 byte length - rm from consideration
                        {
                            Byte[] data = new Byte[len];

                            Array.Copy(buffer, 3, data, 0, data.Length);
                            client.RemoveReceivedBytes((UInt16)(len + 3));

                            // A type 2 frame from a client that is already logged in adds a ban
                            // for that client and parts it, without passing the frame to
                            // ProcessReceivedPacket.
                            if (type == 2 && client.logged_in)
                            {
                                Bans.AddBan(client);
                                client.Disconnect();

                                OnPart(client);

                                Stats.UsersParted++;
                            }
                            else
                            {
                                try { ProcessReceivedPacket(client, type, new AresDataPacket(data)); }
                                catch
                                {
                                    if (client.logged_in)
                                    {
                                        client.Disconnect();
                                        OnPart(client);
                                        Stats.UsersParted++;
                                    }
                                    else
                                        client.Disconnect();
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
