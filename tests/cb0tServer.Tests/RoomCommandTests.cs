using System;
using System.IO;
using System.Reflection;
using System.Text;
using Ares.PacketHandlers;
using sb0t_winGUI;
using Xunit;

namespace cb0tServer.Tests
{
    [Collection("server")]
    public class RoomCommandTests
    {
        private ServerFixture fixture;

        public RoomCommandTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        private static AresClient Client(string ip, string name)
        {
            AresClient c = new AresClient(ip, CoreSettings.room_port);
            // The login result is not checked, so a refused login still hands back the client.
            c.Login(name);
            return c;
        }

        // types the command in the main chat and waits for the announce that answers it
        private static bool Command(AresClient c, string text, string reply)
        {
            c.SendText(10, text);
            return c.WaitAnnounce(reply);
        }

        // whether any packet within a second holds the text
        private static bool Got(AresClient c, string text)
        {
            // Every packet gathered in 1000 ms is decoded as UTF-8 in full, so a match can come
            // from any field, names included.
            return c.Collect(1000).Exists(f => Encoding.UTF8.GetString(f.Value).Contains(text));
        }

        // the id that a list line "<id> - <text>" gives the text
        private static string ListId(AresClient c, string command, string text)
        {
            c.SendText(10, command);
            // Waits for the list line (id 44) containing the text, strips colour codes and keeps
            // everything before the first space, so "3 - r1 greeting" gives "3".
            return Helpers.StripColors(c.WaitFor(44, p => p.ReadString().Contains(text)).ReadString()).Split(' ')[0];
        }

        [Fact]
        public void GreetingsGreetTheNextJoinerAndPmGreetReplacesThem()
        {
            // Saved because #pmgreetmsg below overwrites it.
            string pm_msg = Settings.pmgreet_msg;

            using (AresClient h = Client("127.0.0.1", "r1 host"))
            using (AresClient a = Client("127.0.0.2", "r1 a"))
            {
                // The command is answered with "not allowed" for a user who is not host.
                Assert.True(Command(a, "#addgreetmsg r1 nope", "not allowed"));
                // +n is filled with the joiner's name, so "hi +n, r1 greeting" greets r1 b as "hi
                // r1 b, r1 greeting".
                Assert.True(Command(h, "#addgreetmsg hi +n, r1 greeting", "greet message added"));
                // The id is kept so #remgreetmsg can remove this greeting at the end.
                string id = ListId(h, "#listgreetmsg", "r1 greeting");

                using (AresClient b = Client("127.0.0.3", "r1 b"))
                    Assert.True(b.WaitAnnounce("hi r1 b, r1 greeting"));

                Assert.True(Command(h, "#greetmsg off", "greet message is off"));
                Assert.True(Command(h, "#pmgreetmsg r1 pm for +n", "pm greet message updated"));
                Assert.True(Command(h, "#pmgreetmsg on", "pm greet message is on"));

                using (AresClient b = Client("127.0.0.3", "r1 c"))
                {
                    Assert.True(b.WaitFrom(25, CoreSettings.room_bot, "r1 pm for r1 c"));
                    // With the greeting off and the private greeting on, the joiner gets only the
                    // private one within the second.
                    Assert.False(Got(b, "hi r1 c"));
                }

                Assert.True(Command(h, "#pmgreetmsg off", "pm greet message is off"));
                Assert.True(Command(h, "#greetmsg on", "greet message is on"));
                Assert.True(Command(h, "#remgreetmsg " + id, "greet message " + id + " removed"));
                // The saved text is put back and saved again.
                Settings.pmgreet_msg = pm_msg;
                Settings.Save();
            }
        }

        [Fact]
        public void SwitchesChangeTheNextLine()
        {
            using (AresClient h = Client("127.0.0.1", "r2 host"))
            using (AresClient a = Client("127.0.0.2", "r2 a"))
            using (AresClient b = Client("127.0.0.3", "r2 b"))
            {
                Assert.True(Command(h, "#caps on", "caps monitoring is on"));
                a.SendText(10, "STOP SHOUTING NOW");
                // An all-capitals line, with caps monitoring on, makes the room announce a warning
                // to the others.
                Assert.True(b.WaitAnnounce("r2 a, please fix your caps"));
                // r2 a is cleared from Lowers before the next checks.
                Lowers.RemoveLower(UserPool.GetUserByName("r2 a"));

                Assert.True(Command(h, "#colors off", "colors is off"));
                a.SendText(10, "\x000304r2 red");
                // With colours off, the colour code is stripped and the line reaches b as plain
                // "r2 red".
                AresDataPacket red = b.WaitFor(10, p => p.ReadString() == "r2 a" && p.ReadString().Contains("r2 red"));
                red.ReadString();
                Assert.Equal("r2 red", red.ReadString());

                Assert.True(Command(h, "#stealth on", "stealth mode is on"));
                h.SendText(10, "#stealth off");
                Assert.True(h.WaitAnnounce("stealth mode is off"));
                // In stealth mode the host's command line is not shown to b.
                Assert.False(Got(b, "#stealth off"));

                Assert.True(Command(h, "#idle off", "idle monitoring is off"));
                a.SendText(11, "idles");
                // With idle monitoring off, an emote of "idles" produces no "is now idle" line.
                Assert.False(Got(b, "is now idle"));

                UserObject ua = UserPool.GetUserByName("r2 a");
                // The custom name is set on the user object directly and then registered, so
                // #customnames lists it as "r2 a - r2 cn> ".
                ua.customname_text = "r2 cn> ";
                NameHelpers.AddCustomName(ua);
                NameHelpers.SetCustomName(ua);
                Assert.True(Command(h, "#customnames", "r2 a - r2 cn> "));
                a.SendText(10, "r2 named");
                // With custom names on, the line reaches b as an announce with the custom name in
                // front of the text.
                Assert.True(b.WaitAnnounce("r2 cn> r2 named"));
                Assert.True(Command(h, "#customnames off", "custom names is off"));
                a.SendText(10, "r2 plain");
                Assert.True(b.WaitFrom(10, "r2 a", "r2 plain"));

                // The custom name is removed before the switch goes back on, so it does not stay
                // with the shared server.
                NameHelpers.RemoveCustomName(ua);
                Assert.True(Command(h, "#customnames on", "custom names is on"));
                Assert.True(Command(h, "#idle on", "idle monitoring is on"));
                Assert.True(Command(h, "#colors on", "colors is on"));
                Assert.True(Command(h, "#caps off", "caps monitoring is off"));
            }
        }

        [Fact]
        public void SwitchesChangeTheNextJoin()
        {
            using (AresClient h = Client("127.0.0.1", "r3 host"))
            {
                Assert.True(Command(h, "#clock on", "topic clock is on"));
                Assert.True(Command(h, "#lastseen on", "last seen monitoring is on"));
                Assert.True(Command(h, "#general off", "general commands is off"));
                Assert.True(Command(h, "#anon on", "anon monitoring is on"));

                using (AresClient a = Client("127.0.0.2", "r3 a")) { }

                using (AresClient a = Client("127.0.0.2", "r3 b"))
                {
                    // With the clock on, the topic sent to a joiner ends in "M]".
                    Assert.NotNull(a.WaitFor(32, p => p.ReadString().EndsWith("M]")));
                    // The same address returning under a new name makes the host see the earlier
                    // name.
                    Assert.True(h.WaitAnnounce("r3 b was last seen as r3 a"));
                    a.SendText(10, "#help");
                    Assert.False(Got(a, "general commands"));
                }

                using (AresClient a = new AresClient("127.0.0.4", CoreSettings.room_port))
                    Assert.Null(a.Login(""));

                // The switches are turned back off in the reverse order they were turned on.
                Assert.True(Command(h, "#anon off", "anon monitoring is off"));
                Assert.True(Command(h, "#general on", "general commands is on"));
                Assert.True(Command(h, "#lastseen off", "last seen monitoring is off"));
                Assert.True(Command(h, "#clock off", "topic clock is off"));
            }
        }

        [Fact]
        public void WordFilterFileWithFilterOnCensorsAndReplacesAndHelpNamesTheFiles()
        {
            Func<string, string> b64 = s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
            // Each field of a filter entry is written as Base64 of its UTF-8 text.
            Func<string, string, string, string> filter = (trigger, type, args) => "<filter>\n<trigger>" + b64(trigger) +
                "</trigger>\n<type>" + b64(type) + "</type>\n<args>" + b64(args) + "</args>\n</filter>\n";
            string file = RunOnceFileUpdater.sbotpath + "data/wordfilters.xml";
            // Two filters: "r4 darn" is censored with no args, and "gosh" is replaced by "golly".
            File.WriteAllText(file, "<filters>\n" + filter("r4 darn", "censor", "") + filter("gosh", "replace", "golly") + "</filters>");

            using (AresClient h = Client("127.0.0.1", "r4 host"))
            using (AresClient a = Client("127.0.0.2", "r4 a"))
            using (AresClient b = Client("127.0.0.3", "r4 b"))
            {
                Assert.True(Command(h, "#filterhelp", "data/wordfilters.xml"));
                h.SendText(10, "#pmfilterhelp");
                // The private-filter help comes back as a private message from the room bot, not
                // as an announce.
                Assert.True(h.WaitFrom(25, CoreSettings.room_bot, "data/pmfilters.xml"));

                Assert.True(Command(h, "#filter on", "filter is on"));
                a.SendText(10, "oh r4 darn it");
                a.SendText(10, "r4 gosh");
                AresDataPacket text = b.WaitFor(10, p => p.ReadString() == "r4 a");
                text.ReadString();
                // The first text packet from r4 a that b receives is the replaced line "r4 golly",
                // so the censored line never reached b.
                Assert.Equal("r4 golly", text.ReadString());

                Assert.True(Command(h, "#filter off", "filter is off"));
                File.Delete(file);
                // The test file is deleted and the filters reloaded, so the two test filters do
                // not stay loaded.
                WordFilters.LoadFilters();
            }
        }

        [Fact]
        public void AddTopicAndRemTopicChangeTheTopicAtOnce()
        {
            // Saved so the room's topic can be put back through the commands.
            string topic = Topics.GetMainTopic();

            using (AresClient h = Client("127.0.0.1", "r5 host"))
            using (AresClient a = Client("127.0.0.2", "r5 a"))
            {
                h.SendText(10, "#addtopic r5 topic");
                // The added topic reaches a client already in the room straight away as an id 32
                // packet.
                Assert.NotNull(a.WaitFor(32, p => p.ReadString() == "r5 topic"));

                h.SendText(10, "#addtopic " + topic);
                h.SendText(10, "#remtopic");
                // After the saved topic is added back and #remtopic is sent, a receives the saved
                // topic again.
                Assert.NotNull(a.WaitFor(32, p => p.ReadString() == topic));
            }
        }

        [Fact]
        public void UrlTagIsSentToTheRoomAndToJoiners()
        {
            // Saved so the last command can put them back.
            string url = UrlTag.Url, tag = UrlTag.Tag;

            using (AresClient h = Client("127.0.0.1", "r6 host"))
            using (AresClient a = Client("127.0.0.2", "r6 a"))
            {
                Assert.True(Command(h, "#urltag http://r6.example/ r6 tag", "url tag updated"));
                h.SendText(10, "#urltag on");
                // The url and then the tag are read from the same id 82 packet.
                Assert.NotNull(a.WaitFor(82, p => p.ReadString() == "http://r6.example/" && p.ReadString() == "r6 tag"));

                using (AresClient b = Client("127.0.0.3", "r6 b"))
                    Assert.NotNull(b.WaitFor(82, p => p.ReadString() == "http://r6.example/"));

                h.SendText(10, "#urltag off");
                // Turning the tag off sends an id 82 packet with an empty url.
                Assert.NotNull(a.WaitFor(82, p => p.ReadString() == ""));
                Assert.True(Command(h, "#urltag " + url + " " + tag, "url tag updated"));
            }
        }

        [Fact]
        public void DynamicTopicAndUrlsAreShownInTurn()
        {
            string msg = Settings.dtopic_msg;
            int dint = CoreSettings.dint;

            using (AresClient h = Client("127.0.0.1", "r7 host"))
            using (AresClient a = Client("127.0.0.2", "r7 a"))
            {
                // +n is filled with each receiver's name, so "r7 +n here" reaches r7 a as "r7 r7 a
                // here".
                Assert.True(Command(h, "#dtopic r7 +n here", "dynamic topic updated"));
                h.SendText(10, "#dtopic on");
                Assert.NotNull(a.WaitFor(32, p => p.ReadString() == "r7 r7 a here"));

                Assert.True(Command(h, "#newdurl http://r7.example/ r7 link", "dynamic url added"));
                string id = ListId(h, "#listdurls", "http://r7.example/ r7 link");
                // CoreSettings.dint is set to 1 for this step and put back below.
                CoreSettings.dint = 1;
                Assert.True(Command(h, "#durl on", "dynamic url is on"));
                Assert.NotNull(a.WaitFor(82, p => p.ReadString() == "http://r7.example/" && p.ReadString() == "r7 link"));

                CoreSettings.dint = dint;
                Assert.True(Command(h, "#durl off", "dynamic url is off"));
                Assert.True(Command(h, "#remdurl " + id, "dynamic url " + id + " removed"));
                Assert.True(Command(h, "#dtopic off", "dynamic topic is off"));
                Settings.dtopic_msg = msg;
                Settings.Save();
            }
        }

        [Fact]
        public void AddQuoteThenQuoteSearchFindsIt()
        {
            using (AresClient h = Client("127.0.0.1", "r8 host"))
            {
                Assert.True(Command(h, "#addquote r8 quote line", "quote added"));
                // The search ignores case, so the upper-case query finds the lower-case line.
                Assert.True(Command(h, "#quotesearch R8 QUOTE", "r8 quote line"));
            }

            // The quotes file is deleted and reloaded, so the added quote does not carry over.
            File.Delete(RunOnceFileUpdater.sbotpath + "data/quotes.xml");
            Quotes.Load();
        }

        [Fact]
        public void QuizAwardsTheRightAnswerAndGivesTheAnswerWhenTimeIsUp()
        {
            // QuizTick is a private field, so it is reached through reflection.
            FieldInfo tick = typeof(ServerCore).GetField("QuizTick", BindingFlags.NonPublic | BindingFlags.Instance);

            using (AresClient h = Client("127.0.0.1", "r9 host"))
            using (AresClient a = Client("127.0.0.2", "r9 a"))
            {
                Assert.True(Command(h, "#quiz start", "quiz started by r9 host"));
                // Substring(9) drops the question's prefix: the \x03 control character (1), "12"
                // (2) and "quiz: " (6) make 9 characters.
                string question = a.WaitFor(44, p => p.ReadString().StartsWith("\x000312quiz: ")).ReadString().Substring(9);
                // Lines in quiz.txt have the question, a "|" and then the answer. The answer is
                // sent in lower case.
                string line = Array.Find(File.ReadAllLines(Helpers.DataFile("quiz.txt")), x => x.StartsWith(question + "|"));
                a.SendText(10, line.Split('|')[1].ToLower());
                Assert.True(h.WaitAnnounce("r9 a got it right"));

                // Setting QuizTick to 0 moves the quiz on without waiting: the first time the next
                // question is sent, and the second time that question ends with its answer
                // announced.
                tick.SetValue(fixture.Server, 0);
                Assert.NotNull(a.WaitFor(44, p => p.ReadString().StartsWith("\x000312quiz: ")));
                tick.SetValue(fixture.Server, 0);
                Assert.True(h.WaitAnnounce("time is up, the answer was"));
                Assert.True(Command(h, "#quiz stop", "quiz stopped by r9 host"));
            }
        }

        [Fact]
        public void RoomInfoShowsUsersPeakUptimeAndHostStatus()
        {
            string status = Settings.status_msg;
            // The status text is set before the host joins and put back after the test.
            Settings.status_msg = "r10 away";

            using (AresClient h = Client("127.0.0.1", "r10 host"))
            {
                // Turning room info on is answered with a line containing " users, peak ",
                // followed by the host status line.
                Assert.True(Command(h, "#roominfo on", " users, peak "));
                Assert.True(h.WaitAnnounce("host status: r10 away"));
                Assert.True(Command(h, "#roominfo off", "room information is off"));
            }

            Settings.status_msg = status;
        }
    }
}
