/*
 * Keeps a cache of other chat rooms learned over UDP and takes part in that exchange. The room
 * list comes from a downloaded server list or from data/gcache.xml, and it grows whenever a
 * datagram names an unknown room. PushMyRoom and CheckFirewall each contact one room per call,
 * taking the rooms in turn, and ServiceUDPListener answers and records what comes back. ExpireList
 * drops rooms that have been silent for a day, and SaveRooms writes the list in the format
 * LoadRooms reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using sb0t_winGUI;

namespace cb0tServer
{
    // Channel list messages over UDP on the room port, framed as on TCP ([u16 length][u8 id][payload]):
    // 1 info (port, users, name, topic, the receiver's address as the sender knows it), 2 its reply (the same,
    // the address being where the info came from), 3 address request, 4 its reply (IP, port per room),
    // 5 firewall test request (the TCP port to connect to), 6 its ack.
    // A known room's "last" holds the Unix time it was last heard from.
    public partial class ServerCore
    {
        /// <summary>
        /// Shared by every UDP handler. DownloadServerListWorker replaces it with a new list built
        /// on its own thread.
        /// </summary>
        private List<ChannelListItem> udp_rooms = new List<ChannelListItem>();
        private int udp_push_index;

        private void CheckFirewall()
        {
            // Only one test runs at a time. The flag is cleared by ExpireFirewallTests more than
            // 10 seconds after the start; the ack in case 6 does not clear it.
            if (udp_firewall_is_testing)
                return;

            // Takes the rooms in turn using a running counter modulo the count, so it needs at
            // least one room.
            ChannelListItem room = udp_rooms[udp_firewall_index_check++ % udp_rooms.Count];
            udp_firewall_checkers.Add(room.externalIp);
            udp_firewall_is_testing = true;
            udp_firewall_test_start_time = time_now;

            AresDataPacket packet = new AresDataPacket();
            // The payload is this room's port, which the receiver tries to reach over TCP in case
            // 5.
            packet.WriteInt16(CoreSettings.room_port);
            UdpSend(packet.ToAresPacket(5), room.externalIp, room.port);
        }

        private void DownloadServerListWorker()
        {
            if (!CoreSettings.show_on_list)
                return;

            // The download blocks, so it runs on a background thread that does not keep the
            // process alive.
            Thread thread = new Thread(delegate()
            {
                try
                {
                    StreamReader reader = new StreamReader(WebRequest.Create(CoreSettings.server_list_url).GetResponse().GetResponseStream());
                    List<ChannelListItem> list = new List<ChannelListItem>();

                    while (!reader.EndOfStream)
                    {
                        // Each line must be an IPv4 address and a port joined by one colon.
                        // Anything else is skipped, including IPv6 addresses, whose extra colons
                        // give more than two parts.
                        string[] line = reader.ReadLine().Trim().Split(':');
                        IPAddress ip;
                        ushort port;

                        if (line.Length == 2 && IPAddress.TryParse(line[0], out ip) && ushort.TryParse(line[1], out port))
                            list.Add(NewRoom(ip, port));
                    }

                    reader.Close();
                    OtherLogs.WriteCacheLog("UDP Server List Downloaded: " + list.Count + " servers");

                    // An empty or failed download keeps the current list. A non-empty one replaces
                    // it whole and is saved without a log line.
                    if (list.Count > 0)
                    {
                        udp_rooms = list;
                        SaveRooms(true);
                        udp_got_servers = true;
                    }
                }
                catch
                {
                    OtherLogs.WriteCacheLog("UDP Server List Download Failed");
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private void ExpireFirewallTests()
        {
            if (udp_firewall_is_testing && time_now > (udp_firewall_test_start_time + 10))
                udp_firewall_is_testing = false;
        }

        private void ExpireList()
        {
            // Drops rooms whose last time is more than a day old. A room last heard at 1000 goes
            // once time_now passes 87400.
            udp_rooms.RemoveAll(x => time_now > (int.Parse(x.last) + 86400));

            if (udp_rooms.Count == 0)
            {
                udp_got_servers = false;
                OtherLogs.WriteCacheLog("UDP GCache Expired");
            }
        }

        private bool LoadRooms()
        {
            // The list is cleared first. A missing file leaves it empty, and a parse error keeps
            // only the rooms read before it.
            udp_rooms.Clear();

            if (!File.Exists(RunOnceFileUpdater.sbotpath + "data/gcache.xml"))
                return false;

            try
            {
                FileStream fs = new FileStream(RunOnceFileUpdater.sbotpath + "data/gcache.xml", FileMode.Open);
                XmlReader reader = XmlReader.Create(new StreamReader(fs));
                reader.MoveToContent();

                // Each room's fields are read in the order SaveRooms writes them: ip, port, last,
                // users, name, topic. Name and topic are Base64 of UTF-8.
                while (reader.ReadToFollowing("room"))
                {
                    reader.ReadToFollowing("ip");
                    IPAddress ip = IPAddress.Parse(reader.ReadString());
                    reader.ReadToFollowing("port");
                    ChannelListItem room = NewRoom(ip, ushort.Parse(reader.ReadString()));
                    reader.ReadToFollowing("last");
                    // last is parsed as an int and stored back as text, so a non-numeric value
                    // stops the load here.
                    room.last = int.Parse(reader.ReadString()).ToString();
                    reader.ReadToFollowing("users");
                    room.users = ushort.Parse(reader.ReadString());
                    reader.ReadToFollowing("name");
                    room.name = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadString()));
                    reader.ReadToFollowing("topic");
                    room.topic = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadString()));
                    udp_rooms.Add(room);
                }

                reader.Close();
                fs.Close();
            }
            catch { }

            return udp_rooms.Count > 0;
        }

        private void PushMyRoom()
        {
            // The index moves before use, so after starting from 0 the first call goes to room 1.
            // The list must not be empty.
            udp_push_index = (udp_push_index + 1) % udp_rooms.Count;
            ChannelListItem room = udp_rooms[udp_push_index];
            // Sends an info packet carrying the room's address as this server knows it, then an
            // address request for that room's own list.
            UdpSend(UdpInfoPacket(1, room.externalIp), room.externalIp, room.port);
            UdpSend(new AresDataPacket().ToAresPacket(3), room.externalIp, room.port);
        }

        private void SaveRooms(bool quiet)
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                XmlWriter writer = XmlWriter.Create(RunOnceFileUpdater.sbotpath + "data/gcache.xml", settings);
                writer.WriteStartDocument();
                writer.WriteStartElement("gcache");

                foreach (ChannelListItem room in udp_rooms)
                {
                    writer.WriteStartElement("room");
                    writer.WriteElementString("ip", room.externalIp.ToString());
                    writer.WriteElementString("port", room.port.ToString());
                    writer.WriteElementString("last", room.last);
                    writer.WriteElementString("users", room.users.ToString());
                    // Name and topic are Base64 encoded so any characters fit in the XML.
                    writer.WriteElementString("name", Convert.ToBase64String(Encoding.UTF8.GetBytes(room.name)));
                    writer.WriteElementString("topic", Convert.ToBase64String(Encoding.UTF8.GetBytes(room.topic)));
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
            catch { }

            // quiet skips the log line with the hit counters kept by ServiceUDPListener.
            if (!quiet)
                OtherLogs.WriteCacheLog("UDP GCache Saved: " + udp_rooms.Count + " rooms, " + sendinfo_hits + " infos, " +
                    ackinfo_hits + " info acks, " + ips_ack_hits + " address acks");
        }

        private void ServiceUDPListener()
        {
            // Drains every datagram already queued without blocking. Each one is handled in its
            // own try, so a malformed datagram is dropped and the loop goes on.
            while (udp_listener.Available > 0)
            {
                try
                {
                    IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                    AresDataPacket packet = new AresDataPacket(udp_listener.Receive(ref ep));
                    // Skips the two-byte length of the frame; the id that follows picks the case.
                    packet.SkipBytes(2);
                    byte id = packet.ReadByte();
                    ChannelListItem room;

                    switch (id)
                    {
                        case 1:
                        case 2:
                            // The room is keyed by the sender's address and the port in the
                            // payload, not the UDP source port, and it is added if unknown.
                            room = FindRoom(ep.Address, packet.ReadInt16());
                            room.users = packet.ReadInt16();
                            room.name = packet.ReadString();
                            room.topic = packet.ReadString();
                            // Hearing from a room refreshes its last time, which keeps ExpireList
                            // from dropping it.
                            room.last = time_now.ToString();

                            if (id == 1)
                            {
                                sendinfo_hits++;
                                // Replies to the sender's source port, with the address the
                                // datagram came from as the receiver field.
                                UdpSend(UdpInfoPacket(2, ep.Address), ep.Address, (ushort)ep.Port);
                            }
                            else
                            {
                                ackinfo_hits++;
                                IPAddress external_ip = packet.ReadIP();

                                // Only the first reply sets the external address. Later replies
                                // are counted, but their address is ignored.
                                if (!received_external_ip)
                                {
                                    received_external_ip = true;
                                    CoreSettings.room_external_ip = external_ip;
                                    UserPool.RecheckPoolForHosts();
                                    OtherLogs.WriteCacheLog("External IP Received: " + external_ip);
                                }
                            }
                            break;

                        case 3:
                            AresDataPacket reply = new AresDataPacket();

                            foreach (ChannelListItem item in udp_rooms)
                                if (!(item.externalIp.Equals(ep.Address) && item.port == ep.Port) && reply.GetByteCount() < 120)
                                {
                                    reply.WriteIP(item.externalIp);
                                    reply.WriteInt16(item.port);
                                }

                            UdpSend(reply.ToAresPacket(4), ep.Address, (ushort)ep.Port);
                            break;

                        case 4:
                            ips_ack_hits++;

                            // Each 6-byte entry adds a room if it is unknown; known rooms are left
                            // as they are.
                            while (packet.Remaining() >= 6)
                                FindRoom(packet.ReadIP(), packet.ReadInt16());
                            break;

                        case 5:
                            TcpClient checker = new TcpClient();
                            // Tries a TCP connection back to the sender on the port it gave. The
                            // outcome is ignored and the client is closed.
                            checker.BeginConnect(ep.Address, packet.ReadInt16(), delegate(IAsyncResult ar)
                            {
                                try { checker.EndConnect(ar); }
                                catch { }
                                checker.Close();
                            }, null);
                            // The ack goes out at once, before the connection attempt finishes.
                            UdpSend(new AresDataPacket().ToAresPacket(6), ep.Address, (ushort)ep.Port);
                            break;

                        case 6:
                            OtherLogs.WriteCacheLog("TCP Firewall Test Acknowledged By " + ep.Address);
                            break;
                    }
                }
                catch { }
            }
        }

        private bool UdpCommand(UserObject userobj, string command, string args, bool in_main)
        {
            // Any other command, or roomsearch without text, returns false so other handlers can
            // take it.
            if (command != "roomsearch" || args.Length == 0)
                return false;

            if (!Allowed(userobj, in_main, CommandLevels.LevelCodes.roomsearch))
                return true;

            int found = 0;

            foreach (ChannelListItem room in udp_rooms)
                if (room.name.ToUpper().Contains(args.ToUpper()) || room.topic.ToUpper().Contains(args.ToUpper()))
                {
                    found++;
                    Reply(userobj, in_main, room.name + " [" + room.users + " users] " + Hashlinks.EncodeHashlink(room));
                    Reply(userobj, in_main, "\x0003" + "14" + room.topic);
                }

            Reply(userobj, in_main, found + " rooms found for " + args);
            return true;
        }

        private ChannelListItem NewRoom(IPAddress ip, ushort port)
        {
            // A new room has no name, topic or users, and counts as heard now, so it lasts a day
            // unless it is heard from again. The address is passed twice.
            ChannelListItem room = new ChannelListItem(String.Empty, String.Empty, port, 0, ip, ip);
            room.last = Helpers.UnixTime().ToString();
            return room;
        }

        private ChannelListItem FindRoom(IPAddress ip, ushort port)
        {
            // Searches linearly by address and port. An unknown pair is appended, so lookups made
            // while handling datagrams also grow the list.
            foreach (ChannelListItem room in udp_rooms)
                if (room.externalIp.Equals(ip) && room.port == port)
                    return room;

            ChannelListItem added = NewRoom(ip, port);
            udp_rooms.Add(added);
            return added;
        }

        private byte[] UdpInfoPacket(byte id, IPAddress receiver)
        {
            AresDataPacket packet = new AresDataPacket();
            // Uses the same field order that cases 1 and 2 read. The receiver's address comes
            // last, and it is what the peer reads from a reply with id 2.
            packet.WriteInt16(CoreSettings.room_port);
            packet.WriteInt16(UserPool.UserCount());
            packet.WriteString(CoreSettings.room_name);
            packet.WriteString(Topics.GetUDPTopic());
            packet.WriteIP(receiver);
            return packet.ToAresPacket(id);
        }

        private void UdpSend(byte[] data, IPAddress ip, ushort port)
        {
            try
            {
                // Send errors are ignored.
                udp_listener.Send(data, data.Length, new IPEndPoint(ip, port));
            }
            catch { }
        }
    }
}
