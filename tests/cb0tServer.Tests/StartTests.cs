/*
 * Checks that the shared room accepts connections on its port and on the next one, that Kill
 * closes both, and then restarts it for later tests. The port is read before Kill because Start
 * picks a new one.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using cb0tServer;
using sb0t_winGUI;
using Xunit;

namespace cb0tServer.Tests
{
    [Collection("server")]
    public class StartTests
    {
        private ServerFixture fixture;

        public StartTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void RoomListensOnItsPortAndConsoleOnNextAndKillClosesBoth()
        {
            int port = CoreSettings.room_port;

            using (AresClient room = new AresClient("127.0.0.2", port))
            using (AresClient console = new AresClient("127.0.0.1", port + 1))
            {
                Assert.True(room.Tcp.Connected);
                Assert.True(console.Tcp.Connected);
            }

            fixture.Server.Kill();
            // The half-second pause gives both listeners time to close before the refusals are
            // checked.
            Thread.Sleep(500);
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port + 1));

            fixture.Start(); // the other tests go on with a fresh room
        }
    }
}
