/*
 * Runs a second room as a separate process and plays a neighbouring room with a UDP socket on
 * loopback, checking the datagrams exchanged for the room list. Most tests write data/gcache.xml
 * into the room's folder before Start, since that file lists the rooms it will contact. Replies
 * are read through Receive, which strips a 3-byte header whose last byte is the packet id. The
 * roomsearch test instead restarts the shared in-process room with its own cache and settings, and
 * restores them in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ares.PacketHandlers;
using Xunit;

namespace cb0tServer.Tests
{
    /// <summary>
    /// The channel list: a room run as a process, with the test playing the other room over UDP.
    /// </summary>
    [Collection("server")]
    public class UdpTests
    {
        private ServerFixture fixture;

        public UdpTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void DownloadsTheServerListWhenNoneIsSavedAndSavesIt()
        {
            int port = ServerFixture.FreePort();
            int http_port = ServerFixture.FreePort();

            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (HttpListener http = new HttpListener())
            using (RoomProcess room = new RoomProcess("download room", port, true,
                "<server_list_url>http://127.0.0.1:" + http_port + "/servers.txt</server_list_url>"))
            {
                http.Prefixes.Add("http://127.0.0.1:" + http_port + "/");
                http.Start();
                // BeginGetContext is called once, so only one request is answered; the body lists
                // the peer's UDP address as a single host:port line.
                http.BeginGetContext(delegate(IAsyncResult ar)
                {
                    HttpListenerContext context = http.EndGetContext(ar);
                    byte[] body = Encoding.ASCII.GetBytes("127.0.0.1:" + PortOf(peer) + "\n");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }, null);
                room.Start();

                // With no cache written, the list must come from the URL; the room must then send
                // the peer an id-5 packet starting with its own port, and save the peer in
                // gcache.xml.
                AresDataPacket firewall_request = Receive(peer, 5);
                Assert.Equal(port, firewall_request.ReadInt16());
                Assert.Contains("<port>" + PortOf(peer) + "</port>", File.ReadAllText(room.Folder + "data/gcache.xml"));
            }
        }

        [Fact]
        public void AnswersInfoWithItsOwnAndAddressRequestsWithTheOtherRoomsItKnows()
        {
            int port = ServerFixture.FreePort();
            int other = ServerFixture.FreePort();

            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (RoomProcess room = new RoomProcess("listed room", port, true))
            {
                WriteCache(room.Folder, other);
                room.Start();

                AresDataPacket info = new AresDataPacket();
                // An id-1 packet carries port, user count, name, topic and address; the room must
                // reply with id 2 in the same layout, describing itself.
                info.WriteInt16((ushort)PortOf(peer));
                info.WriteInt16(5);
                info.WriteString("peer room");
                info.WriteString("peer topic");
                info.WriteIP(IPAddress.Loopback);
                Send(peer, port, 1, info);

                AresDataPacket reply = Receive(peer, 2);
                Assert.Equal(port, reply.ReadInt16());
                Assert.Equal(1, reply.ReadInt16()); // the bot
                Assert.Equal("listed room", reply.ReadString());
                Assert.Equal("welcome to my room", reply.ReadString());
                Assert.Equal(IPAddress.Loopback, reply.ReadIP());

                // An empty id-3 request must be answered with id 4, listing the address and port
                // of each known room; only the cached room may appear.
                Send(peer, port, 3, new AresDataPacket());
                AresDataPacket addresses = Receive(peer, 4);
                Assert.Equal(IPAddress.Loopback, addresses.ReadIP());
                Assert.Equal(other, addresses.ReadInt16());
                Assert.Equal(0, addresses.Remaining()); // not the asker
            }
        }

        [Fact]
        public void FirewallTestBothWaysThenTheRoomPushesItsInfo()
        {
            int port = ServerFixture.FreePort();

            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (RoomProcess room = new RoomProcess("tested room", port, true))
            {
                WriteCache(room.Folder, PortOf(peer));
                room.Start();

                Assert.Equal(port, Receive(peer, 5).ReadInt16());

                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                AresDataPacket request = new AresDataPacket();
                request.WriteInt16((ushort)((IPEndPoint)listener.LocalEndpoint).Port);
                // The peer asks the room to connect to a TCP listener; the room must answer with
                // id 6 and connect within 5 seconds, because Poll takes microseconds.
                Send(peer, port, 5, request);
                Assert.NotNull(Receive(peer, 6));
                Assert.True(listener.Server.Poll(5000000, SelectMode.SelectRead)); // it connected
                listener.Stop();

                // After this connection to the room's own port, the room must send its info as id
                // 1.
                using (TcpClient checker = new TcpClient())
                    checker.Connect(IPAddress.Loopback, port); // as the asked room would
                AresDataPacket info = Receive(peer, 1);
                Assert.Equal(port, info.ReadInt16());
                info.ReadInt16();
                Assert.Equal("tested room", info.ReadString());
            }
        }

        [Fact]
        public void RoomsearchFindsTheOtherRoomWithItsUserCount()
        {
            int other = ServerFixture.FreePort();
            bool show_on_list = CoreSettings.show_on_list;
            IPAddress additional_host = CoreSettings.additional_host, external_ip = CoreSettings.room_external_ip;

            // Settings are saved first and restored in finally, so a failure still leaves the
            // shared room as the other tests expect; the cache is written before Start.
            fixture.Server.Kill();
            WriteCache(fixture.Folder, other);
            CoreSettings.show_on_list = true;
            CoreSettings.additional_host = IPAddress.Parse("127.0.0.5"); // 127.0.0.1 may be taken for a firewall checker
            fixture.Start();

            try
            {
                using (RoomProcess room = new RoomProcess("second room", other, true))
                using (AresClient host = new AresClient("127.0.0.5", CoreSettings.room_port))
                {
                    WriteCache(room.Folder, CoreSettings.room_port);
                    room.Start();
                    host.Login("u1 host");

                    bool found = false;
                    // Up to 20 searches, each waiting 500 ms for the announce, which allows about
                    // 10 seconds for the two rooms to exchange their info; the uppercase term must
                    // still match the lowercase name.
                    for (int i = 0; i < 20 && !found; i++)
                    {
                        host.SendText(10, "#roomsearch SECOND");
                        found = host.WaitAnnounce("second room [1 users] arlnk://", 500);
                    }
                    Assert.True(found);
                }
            }
            finally
            {
                fixture.Server.Kill();
                File.Delete(fixture.Folder + "data/gcache.xml");
                CoreSettings.show_on_list = show_on_list;
                CoreSettings.additional_host = additional_host;
                CoreSettings.room_external_ip = external_ip;
                fixture.Start();
            }
        }

        private static int PortOf(UdpClient peer)
        {
            return ((IPEndPoint)peer.Client.LocalEndPoint).Port;
        }

        private static void WriteCache(string folder, int port)
        {
            File.WriteAllText(folder + "data/gcache.xml", "<gcache><room><ip>127.0.0.1</ip><port>" + port + "</port><last>" +
                Helpers.UnixTime() + "</last><users>0</users><name></name><topic></topic></room></gcache>");
        }

        private static void Send(UdpClient peer, int port, byte id, AresDataPacket packet)
        {
            byte[] frame = packet.ToAresPacket(id);
            peer.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, port));
        }

        /// <summary>
        /// The payload of the next datagram with this id within 10 seconds; null when none came.
        /// </summary>
        private static AresDataPacket Receive(UdpClient peer, byte id)
        {
            Stopwatch sw = Stopwatch.StartNew();
            IPEndPoint ep = null;

            // Datagrams with another id, or shorter than 3 bytes, are read and dropped, so later
            // calls cannot see them; Poll waits 100 ms at a time.
            while (sw.ElapsedMilliseconds < 10000)
                if (peer.Client.Poll(100000, SelectMode.SelectRead))
                {
                    byte[] data = peer.Receive(ref ep);
                    if (data.Length >= 3 && data[2] == id)
                        return new AresDataPacket(data.Skip(3).ToArray());
                }

            return null;
        }
    }
}
