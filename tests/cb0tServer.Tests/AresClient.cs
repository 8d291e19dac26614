using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ares.PacketHandlers;

namespace cb0tServer.Tests
{
    /// <summary>
    /// A plain Ares chat client over a socket bound to a loopback address of its own.
    /// </summary>
    public class AresClient : IDisposable
    {
        public TcpClient Tcp;
        private List<byte> buffer = new List<byte>();

        public AresClient(string local_ip, int port)
        {
            Tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(local_ip), 0));
            Tcp.Connect(IPAddress.Loopback, port);
        }

        public void Send(byte id, byte[] payload)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteBytes(payload);
            byte[] frame = p.ToAresPacket(id);
            Tcp.GetStream().Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// The next packet of this id whose payload passes the test, within the timeout; null when none came.
        /// </summary>
        internal AresDataPacket WaitFor(byte id, Func<AresDataPacket, bool> test = null, int ms = 5000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                KeyValuePair<byte, byte[]>? frame = Next(ms - (int)sw.ElapsedMilliseconds);
                if (frame == null)
                    return null;
                if (frame.Value.Key == id && (test == null || test(new AresDataPacket(frame.Value.Value))))
                    return new AresDataPacket(frame.Value.Value);
            }
            return null;
        }

        /// <summary>
        /// Every packet that arrives within the time, as (id, payload).
        /// </summary>
        public List<KeyValuePair<byte, byte[]>> Collect(int ms)
        {
            List<KeyValuePair<byte, byte[]>> result = new List<KeyValuePair<byte, byte[]>>();
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                KeyValuePair<byte, byte[]>? frame = Next(ms - (int)sw.ElapsedMilliseconds);
                if (frame != null)
                    result.Add(frame.Value);
            }
            return result;
        }

        private KeyValuePair<byte, byte[]>? Next(int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                if (buffer.Count >= 3)
                {
                    int len = BitConverter.ToUInt16(buffer.ToArray(), 0);
                    if (buffer.Count >= len + 3)
                    {
                        byte id = buffer[2];
                        byte[] payload = buffer.GetRange(3, len).ToArray();
                        buffer.RemoveRange(0, len + 3);
                        return new KeyValuePair<byte, byte[]>(id, payload);
                    }
                }
                if (sw.ElapsedMilliseconds >= ms || !Tcp.Connected)
                    return null;
                if (Tcp.Available > 0)
                {
                    byte[] data = new byte[Tcp.Available];
                    int r = Tcp.GetStream().Read(data, 0, data.Length);
                    for (int i = 0; i < r; i++)
                        buffer.Add(data[i]);
                }
                else if (Tcp.Client.Poll(20000, SelectMode.SelectRead) && Tcp.Available == 0)
                    return null; // closed by the server
            }
        }

        /// <summary>
        /// True when the server closes the connection within the time.
        /// </summary>
        public bool Closed(int ms = 5000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                try
                {
                    if (Tcp.Client.Poll(50000, SelectMode.SelectRead))
                    {
                        if (Tcp.Available == 0)
                            return true;
                        byte[] drop = new byte[Tcp.Available];
                        Tcp.GetStream().Read(drop, 0, drop.Length);
                    }
                }
                catch { return true; }
            }
            return false;
        }

        public void Dispose()
        {
            Tcp.Close();
        }
    }
}
