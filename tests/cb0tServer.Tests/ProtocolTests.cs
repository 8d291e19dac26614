/*
 * Tests how the room server handles the Ares packets users send: joining, public text, emotes,
 * private messages, ignores, personal messages, avatars, keep-alive, compressed batches, flooding,
 * leaving, and refused joins. Each test connects clients from distinct loopback addresses and logs
 * in names prefixed by a test tag, because all tests in collection "server" share one server and
 * user names must not collide. Packets are sent by numeric id, and the tests wait for the packets
 * expected back. Static settings a test changes (pm_block, RangeBans) are undone before it ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ares.PacketHandlers;
using Xunit;

namespace cb0tServer.Tests
{
    [Collection("server")]
    public class ProtocolTests
    {
        private static AresClient Client(string ip)
        {
            return new AresClient(ip, CoreSettings.room_port);
        }

        [Fact]
        public void LoginJoinsTheRoomAndTheLocalClientIsTheHost()
        {
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            using (AresClient h = Client("127.0.0.1"))
            {
                Assert.Equal("p1 alice", a.Login("p1 alice"));
                Assert.Equal("p1 bob", b.Login("p1 bob"));
                // alice, already in the room, is told of bob's arrival.
                Assert.True(a.WaitUser(20, "p1 bob"));

                Assert.Equal("p1 host", h.Login("p1 host"));
                // A client that joins later is sent the users already present.
                Assert.True(h.WaitUser(30, "p1 alice"));
                Assert.NotNull(h.WaitFor(75, p => p.ReadByte() == 1));
                Assert.True(UserPool.GetUserByName("p1 host").host);
                Assert.False(UserPool.GetUserByName("p1 alice").host);
            }
        }

        [Fact]
        public void PublicTextReachesTheRoomAndCommandsAreHandled()
        {
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            {
                a.Login("p2 a");
                b.Login("p2 b");

                a.SendText(10, "hello room");
                Assert.True(b.WaitFrom(10, "p2 a", "hello room"));

                // The help reply comes back the same way through three routes: "#help" as main
                // text, "help" without the hash under id 74, and "#pmhelp" sent privately to the
                // room bot, which answers privately.
                a.SendText(10, "#help");
                Assert.True(a.WaitAnnounce("#pmhelp"));
                a.SendText(74, "help");
                Assert.True(a.WaitAnnounce("#pmhelp"));
                a.SendText(25, CoreSettings.room_bot, "#pmhelp");
                Assert.True(a.WaitFrom(25, CoreSettings.room_bot, "#pmhelp"));
            }
        }

        [Fact]
        public void EmoteReachesTheRoom()
        {
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            {
                a.Login("p3 a");
                b.Login("p3 b");

                a.SendText(11, "waves");
                Assert.True(b.WaitFrom(11, "p3 a", "waves"));
            }
        }

        [Fact]
        public void PrivateMessagesReachOnlyTheReceiverUnlessBlocked()
        {
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            using (AresClient c = Client("127.0.0.4"))
            {
                a.Login("p4 a");
                b.Login("p4 b");
                c.Login("p4 c");

                a.SendText(25, "p4 b", "secret");
                Assert.True(b.WaitFrom(25, "p4 a", "secret"));
                // c waits 500 ms and must not see the message meant for b.
                Assert.False(c.WaitFrom(25, "p4 a", "secret", 500));

                a.SendText(25, "p4 nobody", "hi");
                // A private message to a name nobody has gets an id 27 packet back naming that
                // target.
                Assert.NotNull(a.WaitFor(27, p => p.ReadString() == "p4 nobody"));

                // A name in pm_block makes the sender get an id 26 packet naming the target. The
                // list is static and shared, so the name is removed right after.
                Settings.pm_block.Add("p4 b");
                a.SendText(25, "p4 b", "blocked");
                Assert.NotNull(a.WaitFor(26, p => p.ReadString() == "p4 b"));
                Settings.pm_block.Remove("p4 b");
            }
        }

        [Fact]
        public void IgnoreListPersonalMessageAvatarAndKeepAlive()
        {
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            {
                a.Login("p5 a");
                b.Login("p5 b");

                b.Send(45, Ignore(1, "p5 a"));
                // Sync runs before a speaks, so the ignore set under id 45 (flag 1) takes effect
                // before a's lines arrive.
                b.Sync();
                a.SendText(10, "ignored text");
                a.SendText(25, "p5 b", "ignored pm");
                // A private message to someone who ignores the sender also comes back as an id 26
                // packet.
                Assert.NotNull(a.WaitFor(26, p => p.ReadString() == "p5 b"));
                b.Send(45, Ignore(0, "p5 a"));
                b.Sync();
                a.SendText(10, "heard text");
                // A relayed text packet holds the sender's name and then the text. The match
                // consumes the name, and the next ReadString is skipped, leaving the text.
                AresDataPacket text = b.WaitFor(10, p => p.ReadString() == "p5 a");
                text.ReadString();
                Assert.Equal("heard text", text.ReadString());

                a.SendText(13, "away");
                Assert.True(b.WaitFrom(13, "p5 a", "away"));
                // Raw bytes sent under id 9 are relayed to the others tagged with the sender's
                // name, just as id 13 text is.
                a.Send(9, new byte[] { 1, 2, 3 });
                Assert.True(b.WaitFrom(9, "p5 a"));

                UserObject user = UserPool.GetUserByName("p5 a");
                int now = (int)Helpers.UnixTime();
                // The last update is moved 200 s into the past, so only the keep-alive below can
                // bring it back up to now.
                user.last_update_time = now - 200;
                a.Send(64, new byte[0]);
                // Polls for at most 50 × 40 ms = 2 s for the server to refresh the time.
                for (int i = 0; i < 50 && user.last_update_time < now; i++)
                    Thread.Sleep(40);
                Assert.True(user.last_update_time >= now);
            }
        }

        [Fact]
        public void CompressedPacketsFloodingAndClosingEndInPart()
        {
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            using (AresClient c = Client("127.0.0.4"))
            {
                a.Login("p6 a");
                b.Login("p6 b");
                c.Login("p6 c");

                List<byte> frames = new List<byte>();
                frames.AddRange(Frame(10, "packed text"));
                frames.AddRange(Frame(11, "packed emote"));
                // Two complete framed packets are joined, zlib-compressed and sent as one id 80
                // packet. The server unpacks them and handles each in order.
                c.Send(80, ZLib.Zlib.Compress(frames.ToArray()));
                Assert.True(a.WaitFrom(10, "p6 c", "packed text"));
                Assert.True(a.WaitFrom(11, "p6 c", "packed emote"));

                List<byte> flood = new List<byte>();
                for (int i = 0; i < 40; i++)
                    flood.AddRange(new AresDataPacket().ToAresPacket(64));
                // Forty empty id 64 packets are written in a single write, bypassing Send, and the
                // server answers by closing the connection.
                c.Tcp.GetStream().Write(flood.ToArray(), 0, flood.Count);
                Assert.True(c.Closed());
                // The flooding client's removal reaches the others as an id 22 packet with its
                // name.
                Assert.True(a.WaitFrom(22, "p6 c"));

                // Closing a client's socket also ends in an id 22 packet naming it.
                b.Dispose();
                Assert.True(a.WaitFrom(22, "p6 b"));
            }
        }

        [Fact]
        public void AdminsSeeTheNameOfAJoiningUsersAddress()
        {
            using (AresClient h = Client("127.0.0.1"))
            using (AresClient a = Client("127.0.0.2"))
            {
                h.Login("p7 host");
                a.Login("p7 a");

                // The host is told the resolved name of the joiner's address. This wait is longer
                // (8000 ms) than the others.
                Assert.True(h.WaitAnnounce("p7 a [127.0.0.2] is localhost", 8000));
            }
        }

        [Fact]
        public void JoinRefusalsAndTheAnonName()
        {
            RangeBans.AddBan("127.0.0.9");
            using (AresClient banned = Client("127.0.0.9"))
            {
                Assert.Null(banned.Login("p8 banned"));
                Assert.True(banned.Closed());
            }
            // RemoveBan takes the ban's index in GetBans, not the address.
            RangeBans.RemoveBan((ushort)Array.IndexOf(RangeBans.GetBans(), "127.0.0.9"));

            using (AresClient anon = Client("127.0.0.10"))
                Assert.Equal("anon 7f00000a", anon.Login(""));

            using (AresClient a = Client("127.0.0.11"))
            using (AresClient b = Client("127.0.0.12"))
            {
                Assert.Equal("p8 taken", a.Login("p8 taken"));
                // A second login with a name already in use is refused.
                Assert.Null(b.Login("p8 taken"));
            }
        }

        /// <summary>
        /// Builds an id 45 payload holding a flag byte (1 ignores, 0 stops ignoring) and then the
        /// name, without a header, because Send adds the id.
        /// </summary>
        private static byte[] Ignore(byte ignore, string name)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteByte(ignore);
            p.WriteString(name);
            return p.ToByteArray();
        }

        /// <summary>
        /// Builds a complete framed packet, header included, so several can be packed into one
        /// compressed id 80 packet.
        /// </summary>
        private static byte[] Frame(byte id, string text)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteString(text);
            return p.ToAresPacket(id);
        }
    }
}
