/*
 * Tests room linking between the shared room A and room B, which the RoomB fixture starts once for
 * the whole class with inbound links on and restricted to its allow list. Link and Unlink set up
 * and tear down a link through host commands on both sides, and every test that links ends with
 * Unlink, so the next test starts unlinked. Hashlinks for both rooms are built with
 * Hashlinks.EncodeHashlink from each room's name, port and address. The tests check what crosses a
 * link (users, chat, PMs, filters, admin commands and browses), as well as refused links, a
 * join-filter redirect and a corrupt frame from a dialled room.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using Xunit;

namespace cb0tServer.Tests
{
    /// <summary>
    /// Room linking between the shared room (A) and a second room run as its own process (B), which
    /// takes inbound links from the rooms on its allow list.
    /// </summary>
    [Collection("server")]
    public class LinkTests : IClassFixture<LinkTests.RoomB>
    {
        /// <summary>
        /// As a class fixture, RoomB is created once by xUnit for all the tests here and disposed
        /// after them, so room B's process and its allow list carry over from one test to the next.
        /// </summary>
        public class RoomB : IDisposable
        {
            /// <summary>
            /// Room B runs on a free port, and the settings fragment switches on inbound links and
            /// limits them to the allow list.
            /// </summary>
            public RoomProcess Room = new RoomProcess("link b", ServerFixture.FreePort(), false,
                "<allow_inbound_links>True</allow_inbound_links><link_allow_list_only>True</link_allow_list_only>");

            public RoomB() { Room.Start(); }

            public string Hashlink
            {
                // B's hashlink is built from its name, the port it runs on and the loopback
                // address.
                get { return Hashlinks.EncodeHashlink(new ChannelListItem("link b", "", (ushort)Room.Port, 0, IPAddress.Loopback, IPAddress.Any)); }
            }

            public void Dispose() { Room.Dispose(); }
        }

        private RoomB b;
        private ServerFixture fixture;

        /// <summary>
        /// xUnit injects the class fixture and the ServerFixture; fixture.Folder is where room A's
        /// filter files are written.
        /// </summary>
        public LinkTests(RoomB b, ServerFixture fixture)
        {
            this.b = b;
            this.fixture = fixture;
        }

        private static string AHashlink
        {
            // A's hashlink is built from its core settings, including the external ip.
            get { return Hashlinks.EncodeHashlink(new ChannelListItem(CoreSettings.room_name, "", CoreSettings.room_port, 0, CoreSettings.room_external_ip, IPAddress.Any)); }
        }

        private static AresClient Client(string ip, int port, string name)
        {
            AresClient c = new AresClient(ip, port);
            // Login returns the name the room accepted, and a mismatch fails the test straight
            // away.
            Assert.Equal(name, c.Login(name));
            return c;
        }

        // B's host allows A, A's host links to B, and both rooms announce it
        private void Link(AresClient ah, AresClient bh)
        {
            // The entry added to B's allow list lasts for the fixture's life, so later tests find
            // A already allowed until it is removed.
            bh.SendText(74, "addlinkallow " + AHashlink);
            Assert.True(bh.WaitAnnounce("may link to this room"));
            ah.SendText(74, "link " + b.Hashlink);
            Assert.True(ah.WaitAnnounce("accepted link from link b"));
            Assert.True(bh.WaitAnnounce("accepted link from " + CoreSettings.room_name));
        }

        private static void Unlink(AresClient ah, AresClient bh)
        {
            // unlink sent from A ends the link on both sides, and both hosts hear about it.
            ah.SendText(74, "unlink");
            Assert.True(ah.WaitAnnounce("room link: disconnected"));
            Assert.True(bh.WaitAnnounce("room link: disconnected"));
        }

        [Fact]
        public void LinkHashPrintsTheLinkedRoomsHashlink()
        {
            using (AresClient ah = Client("127.0.0.1", CoreSettings.room_port, "l1ah"))
            using (AresClient bh = Client("127.0.0.1", b.Room.Port, "l1bh"))
            {
                Link(ah, bh);
                // linkhash prints B's hashlink, which must equal the one built here.
                ah.SendText(74, "linkhash");
                Assert.True(ah.WaitAnnounce(b.Hashlink));
                Unlink(ah, bh);
            }
        }

        [Fact]
        public void LinkDialsLinkInfoShowsTheRoomAndUnlinkEndsBothSides()
        {
            using (AresClient ah = Client("127.0.0.1", CoreSettings.room_port, "l2ah"))
            using (AresClient bh = Client("127.0.0.1", b.Room.Port, "l2bh"))
            {
                Link(ah, bh);
                // B's host shows up in A as a user join (20) once the link is up.
                Assert.True(ah.WaitUser(20, "l2bh"));
                ah.SendText(74, "linkinfo");
                // linkinfo gives the name, address, port and user count, and here the count is 1
                // because only l2bh is in B.
                Assert.True(ah.WaitAnnounce("room link: link b at 127.0.0.1:" + b.Room.Port + " with 1 users"));
                Unlink(ah, bh);
            }
        }

        [Fact]
        public void AcceptingRoomKeepsItsAllowListAndSendsItsUsers()
        {
            using (AresClient ah = Client("127.0.0.1", CoreSettings.room_port, "l3ah"))
            using (AresClient bh = Client("127.0.0.1", b.Room.Port, "l3bh"))
            using (AresClient bu = Client("127.0.0.3", b.Room.Port, "l3bu"))
            {
                Link(ah, bh);
                // Users already in each room appear in the other room's user list when the link
                // forms.
                Assert.True(ah.WaitUser(20, "l3bu"));
                Assert.True(bu.WaitUser(20, "l3ah"));
                // The allow list still holds A's room name after the link.
                bh.SendText(74, "listlinkallow");
                Assert.True(bh.WaitAnnounce(CoreSettings.room_name));
                Unlink(ah, bh);

                // A is taken off B's allow list at the end, and Link adds it again for the next
                // test.
                bh.SendText(74, "remlinkallow " + CoreSettings.room_name);
                Assert.True(bh.WaitAnnounce("was removed from the link allow list"));
            }
        }

        [Fact]
        public void LinkedRoomsRelayJoinsChatPmsAndLeavesBothWays()
        {
            using (AresClient ah = Client("127.0.0.1", CoreSettings.room_port, "l4ah"))
            using (AresClient bh = Client("127.0.0.1", b.Room.Port, "l4bh"))
            {
                Link(ah, bh);
                using (AresClient a = Client("127.0.0.2", CoreSettings.room_port, "l4a"))
                {
                    // a joins A after the link is up and shows up in B.
                    Assert.True(bh.WaitUser(20, "l4a"));
                    using (AresClient bu = Client("127.0.0.3", b.Room.Port, "l4b"))
                    {
                        // bu joins B later and sees a as a frame 30, while the host above saw a's
                        // join as a 20.
                        Assert.True(bu.WaitUser(30, "l4a"));
                        // a linked user joins with its age where an Ares client reads it
                        Assert.NotNull(a.WaitFor(20, p => { p.SkipBytes(19); return p.ReadString() == "l4b" && p.ReadBytes(7)[6] == 20; }));

                        // Chat (10), frame 11 and PMs (25) cross the link in both directions and
                        // keep the sender's name.
                        bu.SendText(10, "hello from b");
                        Assert.True(a.WaitFrom(10, "l4b", "hello from b"));
                        a.SendText(11, "waves at b");
                        Assert.True(bu.WaitFrom(11, "l4a", "waves at b"));
                        a.SendText(25, "l4b", "pm to b");
                        Assert.True(bu.WaitFrom(25, "l4a", "pm to b"));
                        bu.SendText(25, "l4a", "pm to a");
                        Assert.True(a.WaitFrom(25, "l4b", "pm to a"));
                    }
                    // Leaving shows as a 22 on the other side: bu's exit reaches a, and a's exit
                    // reaches B's host.
                    Assert.True(a.WaitFrom(22, "l4b"));
                }
                Assert.True(bh.WaitFrom(22, "l4a"));
                Unlink(ah, bh);
            }
        }

        // a filter file of one rule, as FilterItem.Load reads it
        private void WriteFilter(string file, string trigger, string type, string args)
        {
            // Each field is UTF-8 encoded and then Base64 encoded inside the XML.
            Func<string, string> b64 = x => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(x));
            // The file is written to A's data folder, so the rule belongs to room A.
            File.WriteAllText(fixture.Folder + "data/" + file, "<filters>\n<filter>\n<trigger>" + b64(trigger) + "</trigger>\n<type>" +
                b64(type) + "</type>\n<args>" + b64(args) + "</args>\n</filter>\n</filters>");
        }

        [Fact]
        public void LinkedUsersTextPassesTheRoomsWordAndPmFilters()
        {
            // In room A, chat turns "darn" into "gosh" and PMs containing "secret" are censored,
            // once the filters are loaded and filtering is on.
            WriteFilter("wordfilters.xml", "darn", "replace", "gosh");
            WriteFilter("pmfilters.xml", "secret", "censor", "");
            WordFilters.LoadFilters();
            PMFilters.LoadFilters();
            Settings.filter = true;
            try
            {
                using (AresClient ah = Client("127.0.0.1", CoreSettings.room_port, "l5ah"))
                using (AresClient bh = Client("127.0.0.1", b.Room.Port, "l5bh"))
                using (AresClient a = Client("127.0.0.2", CoreSettings.room_port, "l5a"))
                using (AresClient bu = Client("127.0.0.3", b.Room.Port, "l5b"))
                {
                    Link(ah, bh);
                    Assert.True(a.WaitUser(20, "l5b"));
                    bu.SendText(10, "darn it");
                    Assert.True(a.WaitFrom(10, "l5b", "gosh it"));
                    bu.SendText(25, "l5a", "a secret");
                    bu.SendText(25, "l5a", "no filter");
                    // The censored PM never arrives, so the first PM a receives is the second one.
                    AresDataPacket pm = a.WaitFor(25);
                    Assert.Equal("l5b", pm.ReadString());
                    Assert.Equal("no filter", pm.ReadString());
                    Unlink(ah, bh);
                }
            }
            finally
            {
                // Filtering is turned off and the files are deleted and reloaded, so no rule
                // reaches later tests.
                Settings.filter = false;
                File.Delete(fixture.Folder + "data/wordfilters.xml");
                File.Delete(fixture.Folder + "data/pmfilters.xml");
                WordFilters.LoadFilters();
                PMFilters.LoadFilters();
            }
        }

        [Fact]
        public void LinkedAdminCommandsRunWhenAllowedElseTheAdminIsTold()
        {
            using (AresClient ah = Client("127.0.0.1", CoreSettings.room_port, "l6ah"))
            using (AresClient bh = Client("127.0.0.1", b.Room.Port, "l6bh"))
            using (AresClient a = Client("127.0.0.2", CoreSettings.room_port, "l6a"))
            {
                Link(ah, bh);
                Assert.True(bh.WaitUser(20, "l6a"));
                // linkadmin from B's host names a user in A; while allow_linked_admins is off, A
                // refuses and tells B's host.
                bh.SendText(74, "linkadmin muzzle l6a");
                Assert.True(bh.WaitAnnounce("l6bh, linked admin is disabled in " + CoreSettings.room_name));

                CoreSettings.allow_linked_admins = true;
                try
                {
                    // With linked admins allowed, the kill runs in A, closes a's connection, and
                    // is announced to B's host.
                    bh.SendText(74, "linkadmin kill l6a");
                    Assert.True(bh.WaitAnnounce("l6a has been killed by l6bh of link b"));
                    Assert.True(a.Closed());
                }
                finally { CoreSettings.allow_linked_admins = false; }
                Unlink(ah, bh);
            }
        }

        [Fact]
        public void BrowsingALinkedUserReturnsItsFilesFromTheOtherRoom()
        {
            using (AresClient ah = Client("127.0.0.1", CoreSettings.room_port, "l9ah"))
            using (AresClient bh = Client("127.0.0.1", b.Room.Port, "l9bh"))
            using (AresClient a = Client("127.0.0.2", CoreSettings.room_port, "l9a"))
            using (AresClient bu = Client("127.0.0.3", b.Room.Port, "l9b"))
            {
                // bu shares a file before the link, and a's browse of bu is answered with a start
                // (56) for ident 7 with count 1, one item (55), and an end (53).
                bu.Send(50, FileTests.File(6, "Linked notes.txt"));
                bu.Sync();
                Link(ah, bh);
                Assert.True(a.WaitUser(20, "l9b"));

                a.Send(52, FileTests.Browse(7, 0, "l9b"));
                AresDataPacket start = a.WaitFor(56);
                Assert.Equal(7, start.ReadInt16());
                Assert.Equal(1, start.ReadInt16());
                Assert.NotNull(a.WaitFor(55, p => p.ReadInt16() == 7));
                Assert.NotNull(a.WaitFor(53, p => p.ReadInt16() == 7));
                Unlink(ah, bh);
            }
        }

        [Fact]
        public void RedirectJoinFilterSendsTheUserToTheHashlinksRoom()
        {
            // A join filter on the name "l7r" redirects that user to B's hashlink.
            WriteFilter("joinfilters.xml", "l7r", "redirect", b.Hashlink);
            JoinFilters.LoadFilters();
            Settings.filter = true;
            try
            {
                using (AresClient c = new AresClient("127.0.0.2", CoreSettings.room_port))
                {
                    // SendLogin is used in place of Login, because the room answers with a
                    // redirect and never admits the user.
                    c.SendLogin("l7r");
                    // Frame 6 holds 4 bytes, B's port, 4 more bytes, and then B's name, and the
                    // room closes the connection after sending it.
                    AresDataPacket redirect = c.WaitFor(6);
                    redirect.SkipBytes(4);
                    Assert.Equal(b.Room.Port, redirect.ReadInt16());
                    redirect.SkipBytes(4);
                    Assert.Equal("link b", redirect.ReadString());
                    Assert.True(c.Closed());
                }
            }
            finally
            {
                Settings.filter = false;
                File.Delete(fixture.Folder + "data/joinfilters.xml");
                JoinFilters.LoadFilters();
            }
        }

        [Fact]
        public void ACorruptCompressedFrameFromTheLinkedRoomIsDropped()
        {
            // A plain TcpListener on a free port receives the dial from A's link command.
            TcpListener room = new TcpListener(IPAddress.Loopback, ServerFixture.FreePort());
            room.Start();
            using (AresClient ah = Client("127.0.0.1", CoreSettings.room_port, "l10ah"))
            {
                ah.SendText(74, "link " + Hashlinks.EncodeHashlink(new ChannelListItem("link c", "", (ushort)((IPEndPoint)room.LocalEndpoint).Port, 0, IPAddress.Loopback, IPAddress.Any)));
                using (Socket s = room.AcceptSocket())
                {
                    // The frame sent is a frame 80 whose body can't be decompressed, and A is
                    // expected to drop the link.
                    s.Send(new byte[] { 4, 0, 80, 1, 2, 3, 4 });
                    // The pause gives A time to read the frame before the socket closes.
                    Thread.Sleep(500);
                }
                room.Stop();
                Assert.True(ah.WaitAnnounce("room link: disconnected"));
            }
        }

        [Fact]
        public void RefusedLinksTellTheDiallingHost()
        {
            using (AresClient ah = Client("127.0.0.1", CoreSettings.room_port, "l8ah"))
            using (AresClient bh = Client("127.0.0.1", b.Room.Port, "l8bh"))
            {
                // A is removed from B's allow list first, so B refuses A's dial.
                bh.SendText(74, "remlinkallow " + CoreSettings.room_name);
                Assert.True(bh.WaitAnnounce("link allow list"));
                // A hashlink that doesn't decode is refused before any dial is made.
                ah.SendText(74, "link arlnk://broken");
                Assert.True(ah.WaitAnnounce("Invalid hashlink"));

                ah.SendText(74, "link " + b.Hashlink);
                Assert.True(ah.WaitAnnounce("your room is not on the target room's allow list"));

                // A doesn't accept inbound links, so B's dial to A is refused.
                bh.SendText(74, "link " + AHashlink);
                Assert.True(bh.WaitAnnounce("target room is not accepting inbound link requests"));

                // With linking off in A, the refusal says so instead, and the finally block turns
                // linking back on.
                CoreSettings.allow_linking = false;
                try
                {
                    bh.SendText(74, "link " + AHashlink);
                    Assert.True(bh.WaitAnnounce("target room's linking is disabled"));
                }
                finally { CoreSettings.allow_linking = true; }
            }
        }
    }
}
