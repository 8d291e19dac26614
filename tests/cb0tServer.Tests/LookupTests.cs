using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace cb0tServer.Tests
{
    /// <summary>
    /// The stand-in for the web services (stubs/), started for this class, with every WebRequest sent through it.
    /// </summary>
    public class StubFixture : IDisposable
    {
        /// <summary>
        /// The helper process, kept so Dispose can kill it.
        /// </summary>
        private Process process;
        /// <summary>
        /// A field initializer runs before the constructor body, so this holds the proxy that was
        /// in place before the constructor replaces it.
        /// </summary>
        private IWebProxy old_proxy = WebRequest.DefaultWebProxy;

        public StubFixture()
        {
            int port = ServerFixture.FreePort();
            // The path is relative to the test output directory and climbs five levels up to reach
            // the helper's build output.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/bin/Debug/net48/stubs.exe");
            // The exe path is quoted so a path with spaces stays one argument to mono, and the
            // port follows as the second argument.
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port) { UseShellExecute = false });
            // Waiting here means no lookup is sent before the helper is listening.
            ServerFixture.WaitForPort(port);
            // From here on, any WebRequest in this process that uses the default proxy, including
            // the server's lookups, goes to the helper.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        }

        public void Dispose()
        {
            // The proxy is put back before the process dies, so no request is aimed at a port that
            // is closing.
            WebRequest.DefaultWebProxy = old_proxy;
            process.Kill();
        }
    }

    [Collection("server")]
    public class LookupTests : IClassFixture<StubFixture>
    {
        private ServerFixture fixture;

        public LookupTests(ServerFixture fixture, StubFixture stub)
        {
            this.fixture = fixture;
        }

        private static AresClient Client(string ip)
        {
            return new AresClient(ip, CoreSettings.room_port);
        }

        /// <summary>
        /// Reads the id the server gave a logged-in user, which #trace and #translate take as their
        /// argument.
        /// </summary>
        private static ushort Id(string name)
        {
            return UserPool.GetUserByName(name).id;
        }

        [Fact]
        public void DefineAnnouncesTheDefinitionsToTheVroom()
        {
            using (AresClient h = Client("127.0.0.1"))
            using (AresClient a = Client("127.0.0.2"))
            {
                h.Login("l1 host");
                a.Login("l1 a");

                h.SendText(10, "#define apple");
                Assert.True(a.WaitAnnounce("Dictionary Definition for: \u000314apple"));
                Assert.True(a.WaitAnnounce("2.  The tree bearing this fruit."));

                // a block of markup alone is skipped and the next one announced
                TcpListener page = new TcpListener(IPAddress.Loopback, ServerFixture.FreePort());
                page.Start();
                // The helper proxy is kept so it can be restored once this single request has
                // arrived.
                IWebProxy stub = WebRequest.DefaultWebProxy;
                WebRequest.DefaultWebProxy = new WebProxy("http://" + page.LocalEndpoint);
                h.SendText(10, "#define pear");
                // This blocks until the server sends the #define pear request to the listener.
                using (TcpClient c = page.AcceptTcpClient())
                {
                    // The proxy is restored as soon as the request arrives, so later lookups go to
                    // the helper again.
                    WebRequest.DefaultWebProxy = stub;
                    StreamReader r = new StreamReader(c.GetStream());
                    // Reads the request headers up to the blank line that ends them.
                    while (r.ReadLine().Length > 0) { }
                    // HTTP/1.0 with no Content-Length, so the body ends when the using block
                    // closes the socket. The first ds-list block holds only an img tag and no
                    // text, so it is skipped. The second block is "2. A sweet fruit.", and it is
                    // expected back renumbered as "1.  A sweet fruit.".
                    byte[] answer = System.Text.Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n<div class=\"ds-list\"><img></div><div class=\"ds-list\">2. A sweet fruit.</div>\n");
                    c.GetStream().Write(answer, 0, answer.Length);
                }
                page.Stop();
                Assert.True(a.WaitAnnounce("1.  A sweet fruit."));
            }
        }

        [Fact]
        public void UrbanAndWikiAnnounceWhatThePagesSay()
        {
            using (AresClient h = Client("127.0.0.1"))
            using (AresClient a = Client("127.0.0.2"))
            {
                h.Login("l2 host");
                a.Login("l2 a");

                h.SendText(10, "#urban noob");
                Assert.True(a.WaitAnnounce("2. A beginner."));
                h.SendText(10, "#wiki chat room");
                Assert.True(a.WaitAnnounce("A chat room is an online place"));
            }
        }

        [Fact]
        public void UnknownWordsAndAddressesGetTheNotFoundNotices()
        {
            using (AresClient h = Client("127.0.0.1"))
            {
                h.Login("l3 host");

                h.SendText(10, "#define zzyzx");
                Assert.True(h.WaitAnnounce("Unable to find a dictionary definition for zzyzx!"));
                h.SendText(10, "#urban zzyzx");
                Assert.True(h.WaitAnnounce("Unable to find an urban dictionary definition for zzyzx!"));
                h.SendText(10, "#wiki zzyzx");
                Assert.True(h.WaitAnnounce("Unable to find a wikipedia article for zzyzx!"));
                h.SendText(10, "#trace 127.0.0.99");
                // An address the page has no result for gets the "Unable to trace" notice.
                Assert.True(h.WaitAnnounce("Unable to trace a result for 127.0.0.99"));
            }
        }

        [Fact]
        public void TraceAUserByIdAndAnAddress()
        {
            using (AresClient h = Client("127.0.0.1"))
            using (AresClient a = Client("127.0.0.2"))
            {
                h.Login("l4 host");
                a.Login("l4 a");

                h.SendText(10, "#trace " + Id("l4 a"));
                Assert.True(h.WaitAnnounce("Trace Result for: l4 a"));
                Assert.True(h.WaitAnnounce("City: Paris"));
                Assert.True(h.WaitAnnounce("Trace Complete"));
                // A raw address can also be traced directly, without a user behind it.
                h.SendText(10, "#trace 127.0.0.3");
                Assert.True(h.WaitAnnounce("Country: United States"));
            }
        }

        [Fact]
        public void TranslateSendsTheUsersTextThroughTheTranslatorUntilUntranslate()
        {
            using (AresClient h = Client("127.0.0.1"))
            using (AresClient a = Client("127.0.0.2"))
            {
                h.Login("l5 host");
                a.Login("l5 a");

                h.SendText(10, "#listlang");
                Assert.True(h.WaitAnnounce("2 - English to French"));
                // Takes the target user's id followed by the id of the language pair from
                // #listlang, here 2 for English to French.
                h.SendText(10, "#translate " + Id("l5 a") + " 2");
                Assert.True(h.WaitAnnounce("l5 a is now translated English to French"));
                a.SendText(10, "hello good friend");
                // The host sees a's line replaced by the translated text with a "[translator]"
                // prefix.
                Assert.True(h.WaitFrom(10, "l5 a", "[translator] bonjour bon ami"));

                h.SendText(10, "#untranslate " + Id("l5 a"));
                Assert.True(h.WaitAnnounce("l5 a is no longer translated"));
                a.SendText(10, "hello again");
                // After #untranslate, the same user's text reaches the room unchanged.
                Assert.True(h.WaitFrom(10, "l5 a", "hello again"));
            }
        }

        [Fact]
        public void AnAddressOnTheTorListIsRefused()
        {
            // The server's Tor list lives in a private field, so it is read through reflection.
            FieldInfo field = typeof(ServerCore).GetField("tor", BindingFlags.NonPublic | BindingFlags.Instance);
            TorList tor = (TorList)field.GetValue(fixture.Server);
            tor.Update();
            for (int i = 0; i < 50 && !tor.IsExit(IPAddress.Parse("127.0.0.66")); i++)
                Thread.Sleep(100);

            using (AresClient t = Client("127.0.0.66"))
            {
                // A refused login returns null, and the server closes the connection.
                Assert.Null(t.Login("l6 tor"));
                Assert.True(t.Closed());
            }
            // A fresh TorList replaces the loaded one, so the listed address does not carry over
            // to the other tests sharing this server.
            field.SetValue(fixture.Server, new TorList());
        }
    }
}
