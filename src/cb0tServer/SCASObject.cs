/*
 * Holds one admin console connection: a non-blocking socket plus byte buffers for incoming and
 * outgoing data. Received bytes are appended, read back whole once at least three are present, and
 * trimmed after the caller uses them. Outgoing packets are queued under a lock and flushed by
 * DispatchOutboundPackets, which keeps whatever the socket did not take.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace cb0tServer
{
    /// <summary>
    /// One session of the local admin console (127.0.0.1, room port + 1).
    /// </summary>
    internal class SCASObject
    {
        public bool logged_in;
        public int receive_fails;
        public Guid scas_guid;
        public ushort scas_version;
        public int session_spawn_time;
        public Socket socket;
        public int id;

        private List<byte> inbound_buffer = new List<byte>();
        private List<byte> outbound_buffer = new List<byte>();

        public SCASObject() { }

        public SCASObject(Socket socket, int id, int time)
        {
            this.socket = socket;
            // Non-blocking, so Send in DispatchOutboundPackets returns at once and may send only
            // part of the buffer.
            this.socket.Blocking = false;
            this.id = id;
            this.session_spawn_time = time;
        }

        public bool IsSet()
        {
            return this.socket != null;
        }

        public void AddReceivedBytes(byte[] data)
        {
            this.inbound_buffer.AddRange(data);
        }

        public byte[] GetReceivedBytes()
        {
            // Fewer than three bytes gives null; otherwise the result is a copy of everything
            // buffered, which may hold several packets or an incomplete one.
            if (this.inbound_buffer.Count < 3)
                return null;

            return this.inbound_buffer.ToArray();
        }

        public void RemoveReceivedBytes(ushort count)
        {
            // count must not exceed the buffered length, or RemoveRange throws.
            this.inbound_buffer.RemoveRange(0, count);
        }

        public void SendOutboundPacket(byte[] data)
        {
            lock (this.outbound_buffer)
                this.outbound_buffer.AddRange(data);
        }

        public void DispatchOutboundPackets()
        {
            lock (this.outbound_buffer)
            {
                if (this.outbound_buffer.Count == 0)
                    return;

                try
                {
                    SocketError error;
                    int sent = this.socket.Send(this.outbound_buffer.ToArray(), 0, this.outbound_buffer.Count, SocketFlags.None, out error);

                    // Only the bytes actually sent are dropped, and the rest waits for the next
                    // call; an exception leaves the buffer as it was.
                    if (sent > 0)
                        this.outbound_buffer.RemoveRange(0, sent);
                }
                catch { }
            }
        }

        public void Disconnect()
        {
            if (this.socket == null)
                return;

            try { this.socket.Close(); }
            catch { }

            // Clearing the socket makes IsSet false so the slot counts as free, and a second call
            // returns early.
            this.socket = null;
            this.logged_in = false;
        }
    }
}
