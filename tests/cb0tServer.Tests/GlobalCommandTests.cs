using System;
using System.IO;
using System.Linq;
using System.Text;
using Ares.PacketHandlers;
using sb0t_winGUI;
using Xunit;

namespace cb0tServer.Tests
{
    /// <summary>
    /// The shared collection keeps these tests from running alongside others that use the same room
    /// and the same static settings.
    /// </summary>
    [Collection("server")]
    public class GlobalCommandTests
    {
        private static AresClient Client(string ip, string name)
        {
            AresClient c = new AresClient(ip, CoreSettings.room_port);
            c.Login(name);
            return c;
        }

        private static ushort Id(string name)
        {
            return UserPool.GetUserByName(name).id;
        }

        private static bool BotSays(AresClient c, string text)
        {
            // Waits for a PM (25) from the room bot that carries the given text.
            return c.WaitFrom(25, CoreSettings.room_bot, text);
        }

        [Fact]
        public void LoginGrantsTheLevelOfThePasswordAndLogoutDropsIt()
        {
            // Setting password2 makes #login second grant level 2, and the password is cleared
            // again at the end of the test.
            CoreSettings.password2 = "second";
            using (AresClient a = Client("127.0.0.2", "g1 a"))
            using (AresClient h = Client("127.0.0.1", "g1 host"))
            {
                a.SendText(10, "#login second");
                // The host hears the login announced together with the granted level.
                Assert.True(h.WaitAnnounce("g1 a has logged in as admin level 2"));
                UserObject user = UserPool.GetUserByName("g1 a");
                Assert.True(user.admin && user.level == 2);

                // #logout also works when sent as a PM to the bot, and it removes the admin flag
                // at once.
                a.SendText(25, CoreSettings.room_bot, "#logout");
                Assert.True(BotSays(a, "regular user"));
                Assert.False(user.admin);

                h.SendText(10, "#logout");
                h.Sync();
                Assert.True(UserPool.GetUserByName("g1 host").admin);
            }
            CoreSettings.password2 = "";
        }

        [Fact]
        public void InfoPminfoAndId()
        {
            using (AresClient a = Client("127.0.0.2", "g2 a"))
            using (AresClient b = Client("127.0.0.3", "g2 b"))
            {
                a.SendText(10, "#info");
                // An #info line is the id, two spaces, the name, two spaces, and the vroom in
                // brackets; for id 5 that reads "5  g2 b  [vroom 0]".
                Assert.True(a.WaitAnnounce(Id("g2 b") + "  g2 b  [vroom 0]"));
                a.SendText(25, CoreSettings.room_bot, "pminfo");
                Assert.True(BotSays(a, Id("g2 b") + "  g2 b  [vroom 0]"));
                // #id answers on the channel it arrived on: a bot PM for the PM form and an
                // announcement for the text form.
                a.SendText(25, CoreSettings.room_bot, "#id");
                Assert.True(BotSays(a, "Your id is " + Id("g2 a")));
                a.SendText(10, "#id");
                Assert.True(a.WaitAnnounce("Your id is " + Id("g2 a")));
            }
        }

        [Fact]
        public void VroomMovesAndLockKeepsRegularUsersOut()
        {
            using (AresClient a = Client("127.0.0.2", "g3 a"))
            using (AresClient h = Client("127.0.0.1", "g3 host"))
            {
                // A regular user may change vroom, and Sync lets the move land before the vroom is
                // read back.
                a.SendText(10, "#vroom 31");
                a.Sync();
                Assert.Equal(31, UserPool.GetUserByName("g3 a").vroom);

                // The host moves to 32 and then locks the vroom it is in.
                h.SendText(10, "#vroom 32");
                h.SendText(10, "#vroom lock");
                Assert.True(h.WaitAnnounce("vroom 32 has been locked"));
                // A regular user is refused entry to the locked vroom and stays in 31.
                a.SendText(25, CoreSettings.room_bot, "vroom 32");
                Assert.True(BotSays(a, "vroom 32 is locked"));
                Assert.Equal(31, UserPool.GetUserByName("g3 a").vroom);

                // The unlock sent through the bot acts on the host's vroom, 32, and takes it out
                // of Settings.locked_vrooms.
                h.SendText(25, CoreSettings.room_bot, "vroom unlock");
                Assert.True(h.WaitAnnounce("vroom 32 has been unlocked"));
                Assert.DoesNotContain((ushort)32, Settings.locked_vrooms);
            }
        }

        [Fact]
        public void PingIsAnsweredByTheTargetsClient()
        {
            using (AresClient a = Client("127.0.0.1", "g4 a"))
            using (AresClient b = Client("127.0.0.3", "g4 b"))
            {
                Settings.general = false; // a host pings; b's client answers all the same
                a.SendText(10, "#ping " + Id("g4 b"));
                // b is asked with the bot PM \x0001PING\x0001, and it answers by sending the same
                // text back to the bot, which the room reports to a.
                bool asked = BotSays(b, "\x0001PING\x0001");
                b.SendText(25, CoreSettings.room_bot, "\x0001PING\x0001");
                bool replied = a.WaitAnnounce("g4 b ping replied in ");
                // general is restored before the asserts, so a failing assert can't leave it
                // switched off.
                Settings.general = true;
                Assert.True(asked && replied);
                // After the reply, a's list of pings is empty.
                Assert.Empty(UserPool.GetUserByName("g4 a").pings);
            }
        }

        [Fact]
        public void QuoteViewmotdAndGoogle()
        {
            // The quotes returned by an empty search are the set that every quote reply is matched
            // against.
            string[] quotes = Quotes.Search("");
            using (AresClient a = Client("127.0.0.2", "g5 a"))
            {
                // Waiting for the login motd first takes it out of the way before the #quote
                // replies are read.
                Assert.True(a.WaitAnnounce("Please be nice"));
                a.SendText(10, "#quote");
                // Substring(3) drops the first three characters of the reply before comparing it
                // with the quotes.
                Assert.NotNull(a.WaitFor(44, p => quotes.Contains(p.ReadString().Substring(3))));
                a.SendText(25, CoreSettings.room_bot, "quote");
                Assert.NotNull(a.WaitFor(25, p => p.ReadString() == CoreSettings.room_bot && quotes.Contains(p.ReadString().Substring(3))));

                a.SendText(10, "#viewmotd");
                Assert.True(a.WaitAnnounce("Please be nice"));

                a.SendText(10, "#google cute cats");
                // Spaces in the query are escaped as %20 in the search link.
                Assert.True(a.WaitAnnounce("http://www.google.com/search?q=cute%20cats"));
                a.SendText(25, CoreSettings.room_bot, "#google cute cats");
                Assert.True(BotSays(a, "search?q=cute%20cats"));
            }
        }

        [Fact]
        public void WhisperReachesOnlyItsTarget()
        {
            using (AresClient a = Client("127.0.0.2", "g6 a"))
            using (AresClient b = Client("127.0.0.3", "g6 b"))
            using (AresClient c = Client("127.0.0.4", "g6 c"))
            {
                // The target sees "[whisper] sender> text", and the sender gets "[whisper to
                // target] text".
                a.SendText(10, "#whisper " + Id("g6 b") + " psst here");
                Assert.True(b.WaitAnnounce("[whisper] g6 a> psst here"));
                Assert.True(a.WaitAnnounce("[whisper to g6 b] psst here"));
                a.SendText(25, CoreSettings.room_bot, "whisper " + Id("g6 b") + " again");
                Assert.True(b.WaitAnnounce("[whisper] g6 a> again"));
                // c receives no frame that contains the whispered text.
                Assert.DoesNotContain(c.Collect(500), f => Encoding.UTF8.GetString(f.Value).Contains("psst"));
            }
        }

        [Fact]
        public void CustomnameAndUncustomname()
        {
            using (AresClient a = Client("127.0.0.2", "g7 a"))
            using (AresClient b = Client("127.0.0.3", "g7 b"))
            {
                // After #customname, b's chat appears to a under the name Bobby.
                a.SendText(10, "#customname " + Id("g7 b") + " Bobby");
                Assert.True(a.WaitAnnounce("g7 b is now known as Bobby"));
                b.SendText(10, "hi there");
                Assert.True(a.WaitAnnounce("Bobby> hi there"));

                // uncustomname, sent through the bot, clears the customname flag on b.
                a.SendText(25, CoreSettings.room_bot, "uncustomname " + Id("g7 b"));
                Assert.True(BotSays(a, "g7 b has no custom name"));
                Assert.False(UserPool.GetUserByName("g7 b").customname);
            }
        }

        [Fact]
        public void LocateListsUsersInVrooms()
        {
            using (AresClient a = Client("127.0.0.2", "g8 a"))
            using (AresClient b = Client("127.0.0.3", "g8 b"))
            {
                a.SendText(10, "#vroom 41");
                a.Sync();
                // #locate shows a as its name, two spaces, and its vroom in brackets.
                b.SendText(10, "#locate");
                Assert.True(b.WaitAnnounce("g8 a  [vroom 41]"));
                b.SendText(25, CoreSettings.room_bot, "locate");
                Assert.True(BotSays(b, "g8 a  [vroom 41]"));
            }
        }

        [Fact]
        public void PmblockOnAndOff()
        {
            using (AresClient a = Client("127.0.0.2", "g9 a"))
            using (AresClient b = Client("127.0.0.3", "g9 b"))
            {
                a.SendText(10, "#pmblock on");
                Assert.True(a.WaitAnnounce("PM block is on"));
                // A PM to a user who blocks PMs comes back to the sender as a frame 26 that names
                // that user.
                b.SendText(25, "g9 a", "hello");
                Assert.NotNull(b.WaitFor(26, p => p.ReadString() == "g9 a"));

                a.SendText(25, CoreSettings.room_bot, "pmblock off");
                Assert.True(BotSays(a, "PM block is off"));
                Assert.DoesNotContain("g9 a", Settings.pm_block);
            }
        }

        [Fact]
        public void Connect4GameIsWonStoppedAndEndedByLeaving()
        {
            using (AresClient a = Client("127.0.0.2", "g10 a"))
            using (AresClient b = Client("127.0.0.3", "g10 b"))
            {
                // #c4 <id> starts a game and moves both players into the same vroom, which is not
                // 0.
                a.SendText(10, "#c4 " + Id("g10 b"));
                Assert.True(b.WaitAnnounce("g10 a (X) against g10 b (O)"));
                ushort vroom = UserPool.GetUserByName("g10 a").vroom;
                Assert.True(vroom != 0 && UserPool.GetUserByName("g10 b").vroom == vroom);

                // a (X) plays column 1 and b (O) plays column 2 in turn, so a's fourth piece in
                // column 1 on the seventh move makes four in a row.
                string[] moves = { "1", "2", "1", "2", "1", "2", "1" };
                for (int i = 0; i < moves.Length; i++)
                {
                    (i % 2 == 0 ? a : b).SendText(10, moves[i]);
                    // After each move b hears whose turn is next, and after the seventh move it
                    // hears a's win.
                    Assert.True(b.WaitAnnounce(i == 6 ? "g10 a wins!" : i % 2 == 0 ? "g10 b to play" : "g10 a to play"));
                }

                // Stopping the game returns both players to vroom 0, which the check of their zero
                // vroom sum confirms.
                b.SendText(25, CoreSettings.room_bot, "c4 stop");
                Assert.True(a.WaitAnnounce("g10 b has ended the game"));
                a.Sync();
                b.Sync();
                Assert.Equal(0, UserPool.GetUserByName("g10 a").vroom + UserPool.GetUserByName("g10 b").vroom);

                // A second game is started and then ended by a leaving the room.
                a.SendText(10, "#c4 " + Id("g10 b"));
                Assert.True(b.WaitAnnounce("g10 a to play"));
                a.Dispose();
                Assert.True(b.WaitAnnounce("g10 a has left the room"));
                b.Sync();
                // b's connect4 flag is cleared and b is back in vroom 0.
                UserObject user = UserPool.GetUserByName("g10 b");
                Assert.False(user.connect4 || user.vroom != 0);
            }
        }

        [Fact]
        public void RefusalsAndGeneralCommandsSwitchedOff()
        {
            using (AresClient a = Client("127.0.0.2", "g11 a"))
            {
                // The wrong password is refused and written to adminlog.txt with the user's name
                // and address.
                a.SendText(10, "#login nothing");
                Assert.True(a.WaitAnnounce("Wrong password"));
                Assert.Contains("g11 a [127.0.0.2] failed to log in", File.ReadAllText(RunOnceFileUpdater.sbotpath + "adminlog.txt"));

                // #whisper without any text gets the usage line.
                a.SendText(10, "#whisper " + Id("g11 a"));
                Assert.True(a.WaitAnnounce("Usage: #whisper <user_id> <text>"));
                // A ping for an id that no user has names the id in its reply.
                a.SendText(25, CoreSettings.room_bot, "ping 999");
                Assert.True(BotSays(a, "Unknown user id: 999"));
                // Locking a vroom needs admin rights, so a regular user is refused.
                a.SendText(10, "#vroom lock");
                Assert.True(a.WaitAnnounce("You are not allowed to use this command"));

                // With general commands off, #quote gets no reply while #id is still answered, so
                // the first announcement is the answer to #id.
                Settings.general = false;
                a.SendText(10, "#quote");
                a.SendText(10, "#id");
                AresDataPacket first = a.WaitFor(44);
                Settings.general = true;
                Assert.Contains("Your id is", first.ReadString());
            }
        }
    }
}
