/*
 * Runs one room inside the test process for the whole server collection, with its files in a new
 * temporary folder. The constructor points RunOnceFileUpdater.sbotpath at that folder before the
 * room starts. Start can be called again after Kill to bring up a fresh room on a new free port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using cb0tServer;
using sb0t_winGUI;
using Xunit;

namespace cb0tServer.Tests
{
    /// <summary>
    /// One room for the whole run, started as the window starts it, in a fresh folder on a free port.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public ServerCore Server;
        public string Folder;

        public ServerFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "sb0t-test-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(Folder + "data");
            RunOnceFileUpdater.sbotpath = Folder;
            AdminLog.Init();
            // web lookups of the room (Tor list, server list...) go to a closed port on this machine unless a test points them elsewhere
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + FreePort());
            Start();
        }

        public void Start()
        {
            CoreSettings.room_port = (ushort)FreePort();
            Server = new ServerCore();
            Server.Init();
            WaitForPort(CoreSettings.room_port);
        }

        public static int FreePort()
        {
            while (true)
            {
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                // The next port must also be free because the console listens on port + 1; staying
                // below 65000 keeps port + 1 within the ushort range of room_port.
                if (port < 65000 && IsFree(port + 1))
                    return port;
            }
        }

        private static bool IsFree(int port)
        {
            try
            {
                TcpListener l = new TcpListener(IPAddress.Loopback, port);
                l.Start();
                l.Stop();
                return true;
            }
            catch { return false; }
        }

        public static void WaitForPort(int port)
        {
            // Up to 100 attempts 100 ms apart, about 10 seconds; if the port never opens it
            // returns without error and the caller's next step fails instead.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (TcpClient c = new TcpClient())
                    {
                        c.Connect(IPAddress.Loopback, port);
                        return;
                    }
                }
                catch { System.Threading.Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            Server.Kill();
        }
    }

    /// <summary>
    /// Every class marked with Collection("server") shares this one fixture, and xUnit runs those
    /// classes one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
