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
        /// Sends strings, each ended by a 0 byte, as one packet.
        /// </summary>
        public void SendText(byte id, params string[] fields)
        {
            AresDataPacket p = new AresDataPacket();
            foreach (string field in fields)
                p.WriteString(field);
            Send(id, p.ToByteArray());
        }

        /// <summary>
        /// Sends the Ares login (2) and waits for its ack (3); the name the room gave, or null when refused.
        /// </summary>
        public string Login(string name, byte features = 2)
        {
            SendLogin(name, features);
            AresDataPacket ack = WaitFor(3);
            return ack == null ? null : ack.ReadString();
        }

        // the login alone, for tests that read what comes instead of the ack
        public void SendLogin(string name, byte features = 2)
        {
            AresDataPacket p = new AresDataPacket();
            p.WriteBytes(Guid.NewGuid().ToByteArray());
            p.WriteInt16(0); // files
            p.WriteByte(0); // encryption
            p.WriteInt16(5000); // DC port
            p.WriteIP(IPAddress.Any); // node IP and port
            p.WriteInt16(0);
            p.WriteInt32(0); // line type
            p.WriteString(name);
            p.WriteString("test client");
            p.WriteIP(((IPEndPoint)Tcp.Client.LocalEndPoint).Address);
            p.WriteIP(IPAddress.Any); // external IP
            p.WriteByte(features); // 2 browse, 4 compression
            p.WriteBytes(new byte[3]); // uploads, slots, queued
            p.WriteBytes(new byte[] { 20, 1, 0 }); // age, sex, country
            p.WriteString("here", false);
            Send(2, p.ToByteArray());
        }

        /// <summary>
        /// Waits until the room has handled what this client sent before: a PM to an absent name
        /// comes back as the offline reply (27).
        /// </summary>
        public void Sync()
        {
            SendText(25, "nobody at all", "sync");
            WaitFor(27);
        }

        /// <summary>
        /// The next announce (44) that contains the text.
        /// </summary>
        public bool WaitAnnounce(string text, int ms = 5000)
        {
            return WaitFor(44, p => p.ReadString().Contains(text), ms) != null;
        }

        /// <summary>
        /// The next packet of this id whose first field is the name and whose second contains the
        /// text: public text (10), emote (11), personal message (13), PM (25), part (22), avatar (9).
        /// </summary>
        public bool WaitFrom(byte id, string name, string text = "", int ms = 5000)
        {
            return WaitFor(id, p => p.ReadString() == name && p.ReadString().Contains(text), ms) != null;
        }

        /// <summary>
        /// The next join (20) or user-list item (30) of the named user.
        /// </summary>
        public bool WaitUser(byte id, string name, int ms = 5000)
        {
            return WaitFor(id, p => { p.SkipBytes(19); return p.ReadString() == name; }, ms) != null;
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
