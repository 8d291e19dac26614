/*
 * Starts the shared room's web server on a free port for each test and checks how it serves files
 * from the web folder under RunOnceFileUpdater.sbotpath. xUnit builds a new instance per test, so
 * the field initializers save the old port and read sbotpath after the fixture has set it. Dispose
 * stops the server and restores the port with the web server disabled. Request speaks raw HTTP
 * over TCP, so split requests and exact bytes can be checked.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using cb0tServer;
using sb0t_winGUI;
using Xunit;

namespace cb0tServer.Tests
{
    [Collection("server")]
    public class WebServerTests : IDisposable
    {
        private ServerFixture fixture;
        private ushort old_port = WebServerSettings.port;
        private string web = RunOnceFileUpdater.sbotpath + "web/";

        public WebServerTests(ServerFixture fixture)
        {
            this.fixture = fixture;
            WebServerSettings.port = (ushort)ServerFixture.FreePort();
            fixture.Server.StartHttp();
            ServerFixture.WaitForPort(WebServerSettings.port);
        }

        public void Dispose()
        {
            fixture.Server.StopHttp();
            WebServerSettings.port = old_port;
            WebServerSettings.enabled = false;
            Thread.Sleep(100); // the web thread ends before the next start
        }

        private static string Latin1(byte[] data)
        {
            // Code page 28591 is ISO-8859-1, which maps each byte to one character, so binary
            // bodies compare byte for byte as strings.
            return Encoding.GetEncoding(28591).GetString(data);
        }

        /// <summary>
        /// Sends the parts 100 ms apart and returns all the server sent until it closed.
        /// </summary>
        private static string Request(params string[] parts)
        {
            using (TcpClient c = new TcpClient())
            {
                c.Connect(IPAddress.Loopback, WebServerSettings.port);
                c.ReceiveTimeout = 5000;
                foreach (string part in parts)
                {
                    // The parts are ASCII, so part.Length is also their byte count; the pauses
                    // make separate reads on the server likely.
                    c.GetStream().Write(Encoding.ASCII.GetBytes(part), 0, part.Length);
                    Thread.Sleep(100);
                }
                MemoryStream ms = new MemoryStream();
                // Reads until the server closes the connection; the 5-second receive timeout makes
                // a stalled read throw instead of hanging the test.
                c.GetStream().CopyTo(ms);
                return Latin1(ms.ToArray());
            }
        }

        [Fact]
        public void DefaultPageIsWrittenWhenMissingAndServedAtRoot()
        {
            // The server is restarted after the page is removed, so the test relies on startup
            // writing a new index.html.
            File.Delete(web + "index.html");
            fixture.Server.StopHttp();
            Thread.Sleep(100);
            fixture.Server.StartHttp();
            ServerFixture.WaitForPort(WebServerSettings.port);

            string page = File.ReadAllText(web + "index.html");
            Assert.Contains("<html>", page);
            Assert.EndsWith("\r\n\r\n" + page, Request("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
        }

        [Fact]
        public void RequestInPiecesGetsWholeLargeFileInChunksThenClose()
        {
            byte[] data = new byte[100000];
            // Seed 1 makes the 100000 bytes the same on each run; the request below is split
            // mid-path and mid-header.
            new Random(1).NextBytes(data);
            File.WriteAllBytes(web + "big.png", data);

            string response = Request("GET /big.p", "ng HTTP/1.1\r\nHo", "st: 127.0.0.1\r\n\r\n");
            File.Delete(web + "big.png");

            Assert.EndsWith("\r\n\r\n" + Latin1(data), response);
        }

        [Fact]
        public void GetAnswersFileWithTypeAndLengthAndMissingFileWith404()
        {
            File.WriteAllText(web + "a.css", "body {}");
            string found = Request("GET /a.css HTTP/1.1\r\n\r\n");
            string missing = Request("GET /missing.html HTTP/1.1\r\n\r\n");
            File.Delete(web + "a.css");

            Assert.StartsWith("HTTP/1.1 200 OK\r\n", found);
            Assert.Contains("\r\nContent-Type: text/css\r\n", found);
            Assert.Contains("\r\nContent-Length: 7\r\n", found);
            Assert.EndsWith("\r\n\r\nbody {}", found);
            Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", missing);
        }

        [Fact]
        public void PathOutsideTheFolderAndOtherMethodsAreDroppedUnanswered()
        {
            File.WriteAllText(fixture.Folder + "secret.txt", "x");
            // The ../ path points into fixture.Folder, the parent of the web folder; both requests
            // must get nothing before the connection closes.
            string outside = Request("GET /../secret.txt HTTP/1.1\r\n\r\n");
            string post = Request("POST /index.html HTTP/1.1\r\n\r\n");
            File.Delete(fixture.Folder + "secret.txt");

            Assert.Equal("", outside);
            Assert.Equal("", post);
        }

        [Fact]
        public void WebButtonStopsAndStartsItAndEnabledSettingStartsItWithTheRoom()
        {
            int port = WebServerSettings.port;
            fixture.Server.StopHttp();
            Thread.Sleep(100);
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));

            int port2 = ServerFixture.FreePort();
            File.WriteAllText(fixture.Folder + "data/settings.xml", "<settings>\n<enabled>True</enabled>\n<port>" + port2 + "</port>\n</settings>");
            // Load must take the enabled and port elements from this file, so after the restart
            // the web server must listen on port2.
            CoreSettings.Load();
            File.Delete(fixture.Folder + "data/settings.xml");
            fixture.Server.Kill();
            fixture.Start();
            ServerFixture.WaitForPort(port2);

            using (TcpClient c = new TcpClient())
                c.Connect(IPAddress.Loopback, port2);
        }
    }
}
