/*
 * Covers the host-only commands, which are sent as frame 74 from a client on 127.0.0.1. The tests
 * check what a bystander sees among its collected frames, what the room writes to adminlog.txt,
 * and server state such as Settings, the ban list and the auto-login list. Command sends a command
 * and calls Sync so the room has handled it before the next step. A bystander collects its frames
 * at the end, and Has and Announced search them. The "host" variants of the moderation commands
 * are expected to act without any announcement (44) to the room, while still being written to the
 * log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using sb0t_winGUI;
using Xunit;

namespace cb0tServer.Tests
{
    /// <summary>
    /// The shared collection keeps these tests from running alongside others that change the same
    /// settings and lists.
    /// </summary>
    [Collection("server")]
    public class HostCommandTests
    {
        private static AresClient Client(string ip)
        {
            return new AresClient(ip, CoreSettings.room_port);
        }

        /// <summary>
        /// Returns the id as text, so it can be appended straight onto a command.
        /// </summary>
        private static string Id(string name)
        {
            return UserPool.GetUserByName(name).id.ToString();
        }

        // a command as the client's command packet (74), handled before the client's next packet
        private static void Command(AresClient c, string text)
        {
            c.SendText(74, text);
            c.Sync();
        }

        /// <summary>
        /// Reads the whole log on every call, so entries from any earlier test also count; each
        /// test's own names keep its matches specific.
        /// </summary>
        private static bool Logged(string text)
        {
            return File.ReadAllText(RunOnceFileUpdater.sbotpath + "adminlog.txt").Contains(text);
        }

        /// <summary>
        /// Any announcement at all counts, which is how the host commands are shown to be silent.
        /// </summary>
        private static bool Announced(List<KeyValuePair<byte, byte[]>> frames)
        {
            return frames.Any(f => f.Key == 44);
        }

        /// <summary>
        /// Matches frames of the given id whose payload, decoded as UTF-8, contains the text.
        /// </summary>
        private static bool Has(List<KeyValuePair<byte, byte[]>> frames, byte id, string text)
        {
            return frames.Any(f => f.Key == id && Encoding.UTF8.GetString(f.Value).Contains(text));
        }

        [Fact]
        public void HostCloneAndMuzzleAreDiscreet()
        {
            using (AresClient h = Client("127.0.0.1"))
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            {
                h.Login("h1 host");
                a.Login("h1 a");
                b.Login("h1 b");
                // b syncs so that its login is handled before the commands it is meant to watch.
                b.Sync();

                // hostclone makes a appear to say the text; hostmuzzle silences a until
                // hostunmuzzle lifts it.
                Command(h, "hostclone " + Id("h1 a") + " cloned words");
                Command(h, "hostmuzzle " + Id("h1 a"));
                a.SendText(10, "muzzled words");
                a.Sync();
                Command(h, "hostunmuzzle " + Id("h1 a"));
                a.SendText(10, "free words");
                a.Sync();

                // b sees the cloned and the free lines as normal chat (10), does not see the
                // muzzled line, and gets no announcement about any of the commands.
                List<KeyValuePair<byte, byte[]>> seen = b.Collect(500);
                Assert.True(Has(seen, 10, "cloned words"));
                Assert.False(Has(seen, 10, "muzzled words"));
                Assert.True(Has(seen, 10, "free words"));
                Assert.False(Announced(seen));
                Assert.True(Logged("h1 host hostcloned h1 a: cloned words"));
                Assert.True(Logged("h1 host hostmuzzled h1 a"));
                Assert.True(Logged("h1 host hostunmuzzled h1 a"));
            }
        }

        [Fact]
        public void HostKillBanUnbanAndClearBansAreDiscreet()
        {
            using (AresClient h = Client("127.0.0.1"))
            using (AresClient b = Client("127.0.0.3"))
            {
                h.Login("h2 host");
                b.Login("h2 b");
                b.Sync();

                using (AresClient a = Client("127.0.0.2"))
                {
                    a.Login("h2 a");
                    Command(h, "hostkill " + Id("h2 a"));
                    // The kill closes a's connection.
                    Assert.True(a.Closed());
                }
                using (AresClient a = Client("127.0.0.2"))
                {
                    a.Login("h2 a");
                    Command(h, "hostban " + Id("h2 a"));
                    Assert.True(a.Closed());
                }
                using (AresClient a = Client("127.0.0.2"))
                    Assert.Null(a.Login("h2 a"));

                // hostunban takes the entry's index in Bans.GetBans(), which is found here by
                // name.
                Command(h, "hostunban " + Array.FindIndex(Bans.GetBans(), x => x.name == "h2 a"));
                using (AresClient a = Client("127.0.0.2"))
                {
                    Assert.Equal("h2 a", a.Login("h2 a"));
                    // A second ban is added so that hostcbans has an entry to clear, and the login
                    // after it succeeds.
                    Command(h, "hostban " + Id("h2 a"));
                }
                Command(h, "hostcbans");
                using (AresClient a = Client("127.0.0.2"))
                    Assert.Equal("h2 a", a.Login("h2 a"));

                List<KeyValuePair<byte, byte[]>> seen = b.Collect(500);
                // b sees a leave (22) but gets no announcement about it.
                Assert.True(Has(seen, 22, "h2 a"));
                Assert.False(Announced(seen));
                Assert.True(Logged("h2 host hostkilled h2 a"));
                Assert.True(Logged("h2 host hostbanned h2 a"));
                Assert.True(Logged("h2 host hostunbanned h2 a"));
                Assert.True(Logged("h2 host hostcleared the ban list"));
            }
        }

        [Fact]
        public void LoadMotdAndLoadTemplateTakeEditedFiles()
        {
            string motd = RunOnceFileUpdater.sbotpath + "data/motd.txt";
            string template = RunOnceFileUpdater.sbotpath + "data/template.txt";
            // +n is filled in with the joining user's name, as the expected "edited motd for h3
            // host2" shows.
            File.WriteAllText(motd, "edited motd for +n\n");
            // The template keeps every line of the data file except the one starting "2=", which
            // becomes the edited login line.
            File.WriteAllLines(template, File.ReadAllLines(Helpers.DataFile("template.txt")).Select(x => x.StartsWith("2=") ? "2=edited login of +n" : x));

            using (AresClient h = Client("127.0.0.1"))
            using (AresClient a = Client("127.0.0.2"))
            {
                a.Login("h3 a");
                h.Login("h3 host");
                // The two commands read the edited files, so the next login shows both edits.
                Command(h, "loadmotd");
                Command(h, "loadtemplate");
                using (AresClient h2 = Client("127.0.0.1"))
                {
                    // The new host login shows the motd to the joining user and the template's
                    // login line to a.
                    h2.Login("h3 host2");
                    Assert.True(h2.WaitAnnounce("edited motd for h3 host2"));
                    Assert.True(a.WaitAnnounce("edited login of h3 host2"));
                }

                // The edited files are deleted and reloaded, so later tests aren't greeted with
                // the edits.
                File.Delete(motd);
                File.Delete(template);
                Command(h, "loadmotd");
                Command(h, "loadtemplate");
            }
        }

        [Fact]
        public void AutoLoginsGiveAdminOnJoinWhileTheAdminSystemIsOn()
        {
            using (AresClient h = Client("127.0.0.1"))
            {
                h.Login("h4 host");
                using (AresClient a = Client("127.0.0.2"))
                {
                    a.Login("h4 a");
                    // addautologin <id> <level> records a's name and address with the level, as
                    // the listing below shows.
                    h.SendText(74, "addautologin " + Id("h4 a") + " 2");
                    Assert.True(h.WaitAnnounce("h4 a added to auto login with level 2"));
                }
                h.SendText(74, "autologins");
                // The list shows each entry by index, and here 0 is the only entry.
                Assert.True(h.WaitAnnounce("0 - h4 a [127.0.0.2] level 2"));

                using (AresClient a = Client("127.0.0.2"))
                {
                    a.Login("h4 a");
                    // On the next login from that address, a gets frame 75 with 1, the same frame
                    // that grant sends.
                    Assert.NotNull(a.WaitFor(75, p => p.ReadByte() == 1));
                }

                // disableadmins turns Settings.admins off, and the auto login then gives a no
                // admin rights.
                Command(h, "disableadmins");
                Assert.False(Settings.admins);
                using (AresClient a = Client("127.0.0.2"))
                {
                    a.Login("h4 a");
                    a.Sync();
                    Assert.False(UserPool.GetUserByName("h4 a").admin);
                }

                Command(h, "enableadmins");
                // Admins are switched back on, and the entry is removed by its index, which leaves
                // the list empty.
                h.SendText(74, "remautologin 0");
                Assert.True(h.WaitAnnounce("h4 a removed from auto login"));
                Assert.Empty(AutoLogin.GetLogins());
            }
        }

        [Fact]
        public void GrantAndUngrantChangeTheUsersLevelForTheRoom()
        {
            using (AresClient h = Client("127.0.0.1"))
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            {
                h.Login("h5 host");
                a.Login("h5 a");
                b.Login("h5 b");

                // grant <id> <level> sends a frame 75 with 1 and shows b an update (5) with level
                // 3; ungrant then sends 0 and level 0.
                h.SendText(74, "grant " + Id("h5 a") + " 3");
                Assert.NotNull(a.WaitFor(75, p => p.ReadByte() == 1));
                Assert.NotNull(b.WaitFor(5, p => Level(p, "h5 a") == 3));

                h.SendText(74, "ungrant " + Id("h5 a"));
                Assert.NotNull(a.WaitFor(75, p => p.ReadByte() == 0));
                Assert.NotNull(b.WaitFor(5, p => Level(p, "h5 a") == 0));
            }
        }

        // the level in an update (5) of the named user, else 255
        private static byte Level(Ares.PacketHandlers.AresDataPacket p, string name)
        {
            // Another user's update returns 255, so the WaitFor predicate keeps waiting.
            if (p.ReadString() != name)
                return 255;

            // The level byte comes 13 bytes after the name.
            p.SkipBytes(13);
            return p.ReadByte();
        }

        [Fact]
        public void StatusSetsTheHostStatusLine()
        {
            using (AresClient h = Client("127.0.0.1"))
            {
                h.Login("h6 host");
                // status with text sets the status line, and status alone clears it to an empty
                // string.
                Command(h, "status out for lunch");
                Assert.Equal("out for lunch", Settings.status_msg);
                Command(h, "status");
                Assert.Equal("", Settings.status_msg);
            }
        }

        [Fact]
        public void CloakHidesTheHostFromUsers()
        {
            using (AresClient h = Client("127.0.0.1"))
            using (AresClient a = Client("127.0.0.2"))
            {
                h.Login("h7 host");
                a.Login("h7 a");

                // Cloaking shows a the host leaving (22), and uncloaking shows it joining (20).
                h.SendText(74, "cloak on");
                Assert.True(a.WaitFrom(22, "h7 host"));
                h.SendText(74, "cloak off");
                Assert.True(a.WaitUser(20, "h7 host"));
            }
        }

        [Fact]
        public void PmRoomReachesEveryone()
        {
            using (AresClient h = Client("127.0.0.1"))
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            {
                h.Login("h8 host");
                a.Login("h8 a");
                b.Login("h8 b");

                // pmroom reaches each user as a PM from the room bot.
                h.SendText(74, "pmroom hello all");
                Assert.True(a.WaitFrom(25, CoreSettings.room_bot, "hello all"));
                Assert.True(b.WaitFrom(25, CoreSettings.room_bot, "hello all"));
            }
        }

        [Fact]
        public void HistoryOffKeepsAndShowsNoLines()
        {
            using (AresClient h = Client("127.0.0.1"))
            using (AresClient a = Client("127.0.0.2"))
            {
                h.Login("h9 host");
                a.Login("h9 a");

                // A line said while history is off is not kept, so a user who joins later is shown
                // only the line said while it was on.
                Command(h, "history off");
                a.SendText(10, "line while off");
                a.Sync();
                Command(h, "history on");
                a.SendText(10, "line while on");
                a.Sync();

                using (AresClient b = Client("127.0.0.3"))
                {
                    b.Login("h9 b");
                    // b gets the kept lines as announcements (44) when it joins.
                    List<KeyValuePair<byte, byte[]>> seen = b.Collect(500);
                    Assert.True(Has(seen, 44, "line while on"));
                    Assert.False(Has(seen, 44, "line while off"));
                }
            }
        }

        [Fact]
        public void UsersAndAdminsAreRefused()
        {
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            {
                a.Login("h10 a");
                b.Login("h10 b");
                // b is made a level 4 admin by setting its user object directly, without any
                // login.
                UserObject admin = UserPool.GetUserByName("h10 b");
                admin.admin = true;
                admin.level = 4;

                // A regular user's frame 74 is refused, and so is an admin's host command sent
                // through the bot.
                a.SendText(74, "pmroom from a user");
                Assert.True(a.WaitAnnounce("You are not allowed to use this command"));
                b.SendText(25, CoreSettings.room_bot, "#hostkill " + Id("h10 a"));
                Assert.True(b.WaitFrom(25, CoreSettings.room_bot, "You are not allowed to use this command"));
                // The refused hostkill was not carried out, so a's connection stays open.
                Assert.False(a.Closed(300));
            }
        }
    }
}
