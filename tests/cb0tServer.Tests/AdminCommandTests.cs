/*
 * Drives a live room through its admin commands and checks what each client receives. Each test
 * logs clients in from their own loopback addresses, sends a command as text under id 74 from the
 * host, and waits for the resulting announces (44), private messages (25), parts (22), joins (20)
 * or chat (10, 13). User ids come straight from the server's in-process UserPool. Tests that
 * change static settings or auto-logins set them back, because every test in the "server"
 * collection shares one running room.
 */
using System;
using System.Net;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using cb0tServer;
using Xunit;

namespace cb0tServer.Tests
{
    /// <summary>
    /// Tests in this collection share the fixture's running server, and xUnit runs one collection's
    /// tests one after another, so they never race on the room's static state.
    /// </summary>
    [Collection("server")]
    public class AdminCommandTests
    {
        /// <summary>
        /// Taking the fixture makes xUnit start the shared server before the first test runs.
        /// </summary>
        public AdminCommandTests(ServerFixture fixture) { }

        /// <summary>
        /// Binding to a distinct loopback address gives each user its own IP, which the ban,
        /// range-ban and whois checks depend on.
        /// </summary>
        private static AresClient Join(string ip, string name)
        {
            AresClient c = new AresClient(ip, CoreSettings.room_port);
            // Fails the test unless the room accepted the name unchanged, so later Id lookups by
            // that name find this user.
            Assert.Equal(name, c.Login(name));
            return c;
        }

        /// <summary>
        /// Reads the id the server itself assigned, which the commands take as their target.
        /// </summary>
        private static ushort Id(string name)
        {
            return UserPool.GetUserByName(name).id;
        }

        private static void Cmd(AresClient c, string text)
        {
            c.SendText(74, text);
        }

        // the number that starts the listing line containing the text
        private static string ListedId(AresClient c, string text)
        {
            string line = null;
            // The predicate stores each announce it reads in line before testing it, so once
            // WaitFor succeeds, line holds the matching listing.
            Assert.NotNull(c.WaitFor(44, p => (line = p.ReadString()).Contains(text)));
            return line.Substring(3, line.IndexOf(':') - 3);
        }

        /// <summary>
        /// Login gives null when no ack arrives in time or the server closes the socket, so true
        /// means the room turned the join away.
        /// </summary>
        private static bool Refused(string ip, string name)
        {
            using (AresClient c = new AresClient(ip, CoreSettings.room_port))
                return c.Login(name) == null;
        }

        [Fact]
        public void KillDisconnectsAndPartsTheUser()
        {
            using (AresClient host = Join("127.0.0.1", "killhost"))
            using (AresClient user = Join("127.0.0.2", "killuser"))
            {
                Cmd(host, "kill " + Id("killuser"));
                Assert.True(user.Closed());
                // The host sees the killed user leave as a part packet carrying the name.
                Assert.NotNull(host.WaitFor(22, p => p.ReadString() == "killuser"));
            }
        }

        [Fact]
        public void BansAndRangeBansRefuseRejoinUntilLiftedAndAreReported()
        {
            using (AresClient host = Join("127.0.0.1", "banhost"))
            {
                AresClient user = Join("127.0.0.2", "banuser");
                Cmd(host, "bansend on");
                Cmd(host, "ban " + Id("banuser"));
                Assert.True(user.Closed());
                // The banned client is disposed once the server has closed it, so the same address
                // can connect again below.
                user.Dispose();
                // With bansend on, the host also gets the ban report as a private message from the
                // room bot.
                Assert.True(host.WaitFrom(25, CoreSettings.room_bot, "BANSEND: banuser [127.0.0.2] was banned by banhost"));
                Assert.True(Refused("127.0.0.2", "banuser"));

                Cmd(host, "banstats");
                Assert.True(host.WaitAnnounce("banuser [127.0.0.2] was banned by banhost"));
                Cmd(host, "listbans");
                // listbans must run first, because the ban's list id is read from its announce.
                Cmd(host, "unban " + ListedId(host, ": banuser [127.0.0.2]"));
                Assert.True(host.WaitAnnounce("banuser has been unbanned"));
                Join("127.0.0.2", "banuser").Dispose();

                Cmd(host, "rangeban 127.0.0.3");
                Assert.True(host.WaitAnnounce("range banned"));
                Assert.True(Refused("127.0.0.3", "rangeuser"));
                Cmd(host, "listrangebans");
                Cmd(host, "rangeunban " + ListedId(host, ": 127.0.0.3"));
                Assert.True(host.WaitAnnounce("range unbanned"));
                Join("127.0.0.3", "rangeuser").Dispose();

                using (AresClient muzzled = Join("127.0.0.2", "cbuser"))
                {
                    Cmd(host, "rangeban 127.0.0.3");
                    Cmd(host, "muzzle " + Id("cbuser"));
                    Cmd(host, "cbans");
                    Assert.True(host.WaitAnnounce("have been cleared"));
                    Join("127.0.0.3", "rangeuser").Dispose();
                    muzzled.SendText(10, "free again");
                    Assert.True(host.WaitFrom(10, "cbuser", "free again"));

                    // the timed clear frees them too
                    Cmd(host, "muzzle " + Id("cbuser"));
                    // Waiting for this announce makes sure the muzzle is in place before the timer
                    // is enabled, so the timed clear has something to lift.
                    Assert.True(host.WaitAnnounce("cbuser has been muzzled"));
                    // An interval of 0 makes the timed clear fire at once. The finally block
                    // restores both settings so no later test in the shared room sees the timer
                    // running.
                    CoreSettings.clear_ban_enabled = true;
                    CoreSettings.clear_ban_interval = 0;
                    try { Assert.True(host.WaitAnnounce("muzzles, kiddys and lowers have been cleared")); }
                    finally { CoreSettings.clear_ban_enabled = false; CoreSettings.clear_ban_interval = 24; }
                    muzzled.SendText(10, "free once more");
                    Assert.True(host.WaitFrom(10, "cbuser", "free once more"));
                }
            }
        }

        [Fact]
        public void MuzzleSilencesUntilUnmuzzledAndMtimeoutIsSet()
        {
            using (AresClient host = Join("127.0.0.1", "mzhost"))
            using (AresClient user = Join("127.0.0.2", "mzuser"))
            {
                Cmd(host, "muzzle " + Id("mzuser"));
                Assert.True(user.WaitAnnounce("mzuser has been muzzled"));
                user.SendText(10, "quiet please");
                Assert.True(user.WaitAnnounce("You are muzzled"));

                Cmd(host, "mtimeout 5");
                Assert.True(host.WaitAnnounce("Muzzle timeout: 5 minutes"));
                // The command writes straight into the static Settings value.
                Assert.Equal(5, Settings.mtimeout);
                // Sets the timeout back to 0 so later tests in the shared room see 0.
                Cmd(host, "mtimeout 0");
                Assert.True(host.WaitAnnounce("Muzzle timeout: 0 minutes"));

                Cmd(host, "unmuzzle " + Id("mzuser"));
                Assert.True(user.WaitAnnounce("mzuser has been unmuzzled"));
                user.SendText(10, "loud again");
                Assert.True(host.WaitFrom(10, "mzuser", "loud again"));
            }
        }

        [Fact]
        public void KiddyAndLowerHoldAcrossRejoinUntilLifted()
        {
            using (AresClient host = Join("127.0.0.1", "kidhost"))
            {
                using (Join("127.0.0.2", "kiduser"))
                {
                    Cmd(host, "kiddy " + Id("kiduser"));
                    Cmd(host, "lower " + Id("kiduser"));
                    // Sync makes sure both commands were handled before the user disconnects, so
                    // the rejoin tests that they persist.
                    host.Sync();
                }

                using (AresClient user = Join("127.0.0.2", "kiduser"))
                {
                    user.SendText(10, "HELLO Kid");
                    // After the rejoin, the text arrives lowercased and altered, which shows that
                    // both kiddy and lower stuck to the returning user.
                    Assert.True(host.WaitFrom(10, "kiduser", "\x000313hello kid(A)"));

                    Cmd(host, "unkiddy " + Id("kiduser"));
                    Cmd(host, "unlower " + Id("kiduser"));
                    host.Sync();
                    user.SendText(10, "HELLO Kid");
                    // After the lift, the name and text must come through exactly as sent.
                    Assert.NotNull(host.WaitFor(10, p => p.ReadString() == "kiduser" && p.ReadString() == "HELLO Kid"));
                }
            }
        }

        [Fact]
        public void MoveChangenameAndOldname()
        {
            using (AresClient host = Join("127.0.0.1", "mvhost"))
            using (AresClient user = Join("127.0.0.2", "mvuser"))
            {
                // Moving the user into vroom 3 shows up to the host, in vroom 0, as a part.
                Cmd(host, "move " + Id("mvuser") + " 3");
                Assert.NotNull(host.WaitFor(22, p => p.ReadString() == "mvuser"));
                Cmd(host, "move " + Id("mvuser") + " 0");
                // Moving back to vroom 0 shows up to the host as a fresh join.
                Assert.True(host.WaitUser(20, "mvuser"));

                Cmd(host, "changename " + Id("mvuser") + " mvrenamed");
                Assert.True(host.WaitUser(20, "mvrenamed"));
                // The renamed user is told the new name through a login ack (3).
                Assert.NotNull(user.WaitFor(3, p => p.ReadString() == "mvrenamed"));

                Cmd(host, "oldname " + Id("mvrenamed"));
                Assert.True(host.WaitUser(20, "mvuser"));
            }
        }

        [Fact]
        public void EchoPaintKewlTextAndClone()
        {
            using (AresClient host = Join("127.0.0.1", "fxhost"))
            using (AresClient user = Join("127.0.0.2", "fxuser"))
            {
                Cmd(host, "echo " + Id("fxuser") + " ECHOED");
                // Sync makes sure echo is active before the user speaks, so the echoed text
                // follows the user's own line.
                host.Sync();
                user.SendText(10, "hi one");
                Assert.True(host.WaitFrom(10, "fxuser", "hi one"));
                Assert.True(host.WaitFrom(10, "fxuser", "ECHOED"));

                Cmd(host, "unecho " + Id("fxuser"));
                Cmd(host, "paint " + Id("fxuser") + " [P]");
                Cmd(host, "addkewltext " + Id("fxuser"));
                host.Sync();
                user.SendText(10, "abc");
                // Paint puts "[P]" in front of the text, and kewltext converts the whole line the
                // way Helpers.UnicodeText does.
                Assert.True(host.WaitFrom(10, "fxuser", Helpers.UnicodeText("[P]abc")));

                Cmd(host, "unpaint " + Id("fxuser"));
                Cmd(host, "remkewltext " + Id("fxuser"));
                Cmd(host, "clone " + Id("fxuser") + " cloned words");
                // Clone makes the user's own client receive the words as public text under their
                // own name.
                Assert.True(user.WaitFrom(10, "fxuser", "cloned words"));
                user.SendText(10, "plain");
                Assert.NotNull(host.WaitFor(10, p => p.ReadString() == "fxuser" && p.ReadString() == "plain"));
            }
        }

        [Fact]
        public void DisableavatarAndChangemessageThatHoldsAcrossRejoin()
        {
            using (AresClient host = Join("127.0.0.1", "avhost"))
            {
                using (AresClient user = Join("127.0.0.2", "avuser"))
                {
                    user.Send(9, new byte[] { 1, 2, 3 });
                    // The host sees the avatar (9) as the name followed by the 3 raw bytes.
                    Assert.NotNull(host.WaitFor(9, p => p.ReadString() == "avuser" && p.Remaining() == 3));
                    Cmd(host, "disableavatar " + Id("avuser"));
                    // Disabling the avatar broadcasts it again with an empty payload.
                    Assert.NotNull(host.WaitFor(9, p => p.ReadString() == "avuser" && p.Remaining() == 0));
                    user.Send(9, new byte[] { 4, 5, 6 });
                    // Avatars sent later are dropped, so no id 9 packet reaches the host within
                    // 500 ms.
                    Assert.DoesNotContain(host.Collect(500), f => f.Key == 9);

                    Cmd(host, "changemessage " + Id("avuser") + " set by admin");
                    Assert.True(host.WaitFrom(13, "avuser", "set by admin"));
                }

                using (AresClient user = Join("127.0.0.2", "avuser"))
                {
                    // The forced personal message is sent again when the user rejoins.
                    Assert.True(host.WaitFrom(13, "avuser", "set by admin"));
                    Cmd(host, "oldmessage " + Id("avuser"));
                    // oldmessage sends an empty message, after which the user's own messages go
                    // through again.
                    Assert.NotNull(host.WaitFor(13, p => p.ReadString() == "avuser" && p.Remaining() == 0));
                    user.SendText(13, "mine");
                    Assert.True(host.WaitFrom(13, "avuser", "mine"));
                }
            }
        }

        [Fact]
        public void RedirectSendsTheRoomAndParts()
        {
            using (AresClient host = Join("127.0.0.1", "rdhost"))
            using (AresClient user = Join("127.0.0.2", "rduser"))
            {
                Cmd(host, "redirect " + Id("rduser") + " nope!");
                Assert.True(host.WaitAnnounce("Invalid hashlink"));

                IPAddress other = IPAddress.Parse("127.0.0.9");
                Cmd(host, "redirect " + Id("rduser") + " " + Hashlinks.EncodeHashlink(new ChannelListItem("elsewhere", "", 5555, 0, other, other)));
                AresDataPacket p = user.WaitFor(6);
                Assert.NotNull(p);
                Assert.Equal(other, p.ReadIP());
                Assert.Equal(5555, p.ReadInt16());
                Assert.True(user.Closed());
            }
        }

        [Fact]
        public void WhoisAndWhowas()
        {
            using (AresClient host = Join("127.0.0.1", "whohost"))
            using (Join("127.0.0.2", "whouser"))
            {
                Cmd(host, "whois " + Id("whouser"));
                Assert.True(host.WaitAnnounce("name: whouser"));
                Assert.True(host.WaitAnnounce("address: 127.0.0.2"));
                Assert.True(host.WaitAnnounce("dns: "));
                // whowas matches the partial name "whous" against the users seen before.
                Cmd(host, "whowas whous");
                Assert.True(host.WaitAnnounce("whouser [127.0.0.2]"));
            }
        }

        [Fact]
        public void ClearscreenAdminsAdminmsgAnnounceAndShout()
        {
            using (AresClient host = Join("127.0.0.1", "msghost"))
            using (AresClient user = Join("127.0.0.2", "msguser"))
            {
                int blanks = 0;
                Cmd(host, "clearscreen");
                // Counts blank announces to the user, and passes once the 100th arrives.
                Assert.NotNull(user.WaitFor(44, p => p.ReadString() == " " && ++blanks == 100));

                Cmd(host, "admins");
                Assert.True(user.WaitAnnounce("admin: msghost [level 5]"));

                bool leaked = false;
                Cmd(host, "adminmsg for admins only");
                Assert.True(host.WaitAnnounce("msghost> for admins only"));
                Cmd(host, "move " + Id("msguser") + " 2");
                Cmd(host, "announce to vroom 0");
                Cmd(host, "shout to all vrooms");
                // The predicate records any adminmsg or vroom 0 announce that reaches the user,
                // who is now in vroom 2, until the shout arrives. Since packets arrive in order, a
                // leak sent before the shout is always caught.
                Assert.NotNull(user.WaitFor(44, p => { string t = p.ReadString(); leaked |= t.Contains("admins only") || t == "to vroom 0"; return t == "to all vrooms"; }));
                Assert.False(leaked);
                // The host, still in vroom 0, does get the vroom announce.
                Assert.True(host.WaitAnnounce("to vroom 0"));
            }
        }

        [Fact]
        public void StatsShowsTheCounters()
        {
            using (AresClient host = Join("127.0.0.1", "sthost"))
            {
                // Reads the counters before the command, once the host has joined, so the expected
                // text matches what stats reports.
                string counts = "peak users: " + Stats.PeakUserCount + ", joins: " + Stats.JoinedUsers;
                Cmd(host, "stats");
                // The fixture's server has run for less than a day, so uptime shows 0 days.
                Assert.True(host.WaitAnnounce("uptime: 0 days"));
                Assert.True(host.WaitAnnounce(counts));
                Assert.True(host.WaitAnnounce("kicks: "));
                Assert.True(host.WaitAnnounce("bytes sent: "));
            }
        }

        [Fact]
        public void IpsendLogsendAndVspy()
        {
            using (AresClient host = Join("127.0.0.1", "flhost"))
            using (AresClient user = Join("127.0.0.2", "fluser"))
            {
                Cmd(host, "ipsend on");
                // After ipsend is switched on, the bot reports the user's name and address to the
                // host privately.
                Assert.True(host.WaitFrom(25, CoreSettings.room_bot, "IPSEND: fluser 127.0.0.2"));

                Cmd(host, "logsend on");
                Cmd(host, "unlower " + Id("fluser"));
                // With logsend on, the admin action itself is reported by the bot.
                Assert.True(host.WaitFrom(25, CoreSettings.room_bot, "flhost unlowered fluser"));

                Cmd(host, "vspy on");
                // The host moves to vroom 1, so it only sees vroom 0 chat through VSpy, tagged
                // with the vroom number.
                Cmd(host, "move " + Id("flhost") + " 1");
                host.Sync();
                user.SendText(10, "spy on me");
                Assert.True(host.WaitAnnounce("VSpy: [0] fluser> spy on me"));
            }
        }

        [Fact]
        public void RefusedBelowTheLevelAndUnknownUserId()
        {
            UserObject entry = new UserObject();
            entry.name = "rfadmin";
            entry.physical_ip = IPAddress.Parse("127.0.0.3");
            AutoLogin.AddLogin(entry, 1);

            using (AresClient host = Join("127.0.0.1", "rfhost"))
            using (AresClient user = Join("127.0.0.2", "rfuser"))
            using (AresClient admin = Join("127.0.0.3", "rfadmin"))
            {
                Cmd(user, "kill " + Id("rfhost"));
                Assert.True(user.WaitAnnounce("not allowed"));

                Cmd(admin, "ban " + Id("rfuser"));
                Assert.True(admin.WaitAnnounce("not allowed"));
                Cmd(admin, "whois " + Id("rfuser"));
                // Level 1 is still enough for whois.
                Assert.True(admin.WaitAnnounce("address: 127.0.0.2"));

                Cmd(host, "kill 999");
                Assert.True(host.WaitAnnounce("Unknown user id: 999"));
            }

            // Removes the auto-login by index so later tests don't log rfadmin in as an admin.
            AutoLogin.RemoveLogin(Array.FindIndex(AutoLogin.GetLogins(), x => x.name == "rfadmin"));
        }
    }
}
