/*
 * Checks that the packets custom clients send are relayed only to the users the room finds
 * eligible. Each test logs plain clients in from separate loopback addresses and sends raw packets
 * built by the Data helper. It then waits on the receivers, or waits 500 ms for nothing, to prove
 * a packet was withheld. Some tests set fields on the server's UserObject directly to create a
 * state that no packet sets.
 */
using System;
using System.Net;
using Ares.PacketHandlers;
using Xunit;

namespace cb0tServer.Tests
{
    /// <summary>
    /// Shares the running server with AdminCommandTests, and runs one test at a time with them.
    /// </summary>
    [Collection("server")]
    public class ExtrasTests
    {
        /// <summary>
        /// Connects without logging in, so each test logs in under its own names.
        /// </summary>
        private static AresClient Client(string ip)
        {
            return new AresClient(ip, CoreSettings.room_port);
        }

        [Fact]
        public void CustomDataReachesCustomClientsOrTheNamedUserAndTagsShapeCustomNames()
        {
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            using (AresClient c = Client("127.0.0.4"))
            {
                a.Login("x1 a");
                b.Login("x1 b");
                c.Login("x1 c");

                b.Send(201, Data(new byte[] { 1 }, "hello"));
                // Sync makes sure b's 201 packet has been handled before a sends, so b is counted
                // among the receivers. c sent none and gets nothing.
                b.Sync();
                a.Send(201, Data(new byte[] { 2 }, "hello"));
                // The relayed packet carries the tag, then the sender's name added by the server,
                // then the data byte.
                Assert.NotNull(b.WaitFor(200, p => p.ReadString() == "hello" && p.ReadString() == "x1 a" && p.ReadByte() == 2));
                Assert.Null(c.WaitFor(200, null, 500));

                // Adding a user name sends the data only to that user, as an id 200 packet.
                a.Send(200, Data(new byte[] { 3 }, "hello", "x1 c"));
                Assert.NotNull(c.WaitFor(200, p => p.ReadString() == "hello" && p.ReadString() == "x1 a" && p.ReadByte() == 3));

                // After c sends this packet, c gets a's plain text while b gets the custom name as
                // an announce.
                c.Send(206, Data(new byte[0], "cb0t_pm_msg", "cb0t_no_custom_names"));
                c.Sync();
                UserObject user = UserPool.GetUserByName("x1 a");
                // Sets the custom name on the server object directly, which puts "[A] " in front
                // of the text.
                user.customname = true;
                user.customname_text = "[A] ";
                a.SendText(10, "plain");
                Assert.True(c.WaitFrom(10, "x1 a", "plain"));
                Assert.True(b.WaitAnnounce("[A] plain"));
            }
        }

        [Fact]
        public void CustomEmoticonsReachTheClientsThatTakeThem()
        {
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            using (AresClient c = Client("127.0.0.4"))
            {
                a.Login("x2 a");
                b.Login("x2 b");
                c.Login("x2 c");

                a.Send(220, new byte[0]);
                b.Send(220, new byte[0]);
                b.Send(201, Data(new byte[0], "x"));
                // Only a and b sent 220, and b also sent 201. The later checks show a's emote
                // reaching b but not c.
                b.Sync();
                a.Send(221, Data(new byte[] { 16, 9, 9 }, ":wave:"));
                Assert.True(b.WaitFrom(221, "x2 a", ":wave:"));
                Assert.Null(c.WaitFor(221, null, 500));

                c.Send(220, new byte[0]);
                // Sending 220 late still gives c the stored emote, because the server replays it.
                Assert.True(c.WaitFrom(221, "x2 a", ":wave:"));

                a.Send(222, Data(new byte[0], ":wave:"));
                Assert.True(b.WaitFrom(222, "x2 a", ":wave:"));
                Assert.Null(c.WaitFor(222, null, 500));
                // The 222 packet removes the emote from the sender's stored list.
                Assert.Empty(UserPool.GetUserByName("x2 a").custom_emotes);
            }
        }

        [Fact]
        public void FontsReachTheRoomAndJoiners()
        {
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            {
                a.Login("x3 a");
                b.Login("x3 b");
                using (AresClient c = Client("127.0.0.4"))
                {
                    c.Login("x3 c");
                    // Moving c to vroom 1 on the server keeps the font from reaching it.
                    UserPool.GetUserByName("x3 c").vroom = 1;

                    a.Send(204, Data(new byte[] { 10, 4 }, "Verdana"));
                    Assert.True(b.WaitFrom(204, "x3 a", "Verdana"));
                    Assert.Null(c.WaitFor(204, null, 500));
                }

                using (AresClient c = Client("127.0.0.4"))
                {
                    c.Login("x3 c");
                    // A rejoin puts c back in vroom 0, and a's font is sent on join.
                    Assert.True(c.WaitFrom(204, "x3 a", "Verdana"));
                }
            }
        }

        [Fact]
        public void VoiceClipsReachVoiceUsersWhoDoNotIgnoreTheSender()
        {
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            using (AresClient c = Client("127.0.0.4"))
            {
                a.Login("x4 a");
                b.Login("x4 b");
                c.Login("x4 c");

                a.Send(250, new byte[] { 1, 1 });
                b.Send(250, new byte[] { 1, 1 });
                // Each sender's 250 packet reaches c as a 251 packet, with the name followed by
                // the two bytes sent.
                Assert.NotNull(c.WaitFor(251, p => p.ReadString() == "x4 a" && p.ReadByte() == 1 && p.ReadByte() == 1));
                Assert.NotNull(c.WaitFor(251, p => p.ReadString() == "x4 b"));

                a.Send(251, new byte[] { 5, 5 });
                Assert.True(b.WaitFrom(252, "x4 a"));
                // a's 251 reaches b as a 252 packet, but c gets nothing.
                Assert.Null(c.WaitFor(252, null, 500));

                a.Send(252, Data(new byte[] { 6 }, "x4 b"));
                Assert.True(b.WaitFrom(253, "x4 a"));
                // The same packet aimed at c gets no 253 through to c, though b did get one.
                a.Send(252, Data(new byte[] { 6 }, "x4 c"));
                Assert.Null(c.WaitFor(253, null, 500));

                b.Send(255, Data(new byte[0], "x4 a"));
                b.Sync();
                a.Send(253, new byte[] { 7 });
                // After b's 255 packet naming x4 a, a's 253 packet doesn't reach b as a 254
                // packet.
                Assert.Null(b.WaitFor(254, null, 500));
            }
        }

        [Fact]
        public void SupernodesAreTheAresUsersWithANode()
        {
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            {
                a.Login("x5 a");
                b.Login("x5 b");

                a.Send(70, new byte[0]);
                // With no user holding a node, the query gets no answer.
                Assert.Null(a.WaitFor(70, null, 500));

                UserObject user = UserPool.GetUserByName("x5 b");
                user.version = "Ares 2.1.8.3043";
                user.node_ip = IPAddress.Parse("127.0.0.3");
                user.node_port = 1234;
                a.Send(70, new byte[0]);
                // Returns the node as 4 IP bytes, then the port. For example, 1234 is 0x04D2,
                // which goes out low byte first as 0xd2, 0x04.
                Assert.Equal(new byte[] { 127, 0, 0, 3, 0xd2, 0x04 }, a.WaitFor(70).ReadBytes());
            }
        }

        // The strings, each ended by a 0 byte, then the data.
        private static byte[] Data(byte[] data, params string[] fields)
        {
            AresDataPacket p = new AresDataPacket();
            foreach (string field in fields)
                p.WriteString(field);
            // The data follows the strings, so in Data({2}, "hello") the receiver reads "hello"
            // and its 0 byte before the 2.
            p.WriteBytes(data);
            return p.ToByteArray();
        }
    }
}
