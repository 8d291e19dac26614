/*
 * Tracks one browser connection to the built-in web server. Incoming bytes collect in a private
 * buffer that the caller reads with GetBytes and trims with RemoveBytes. The parsed method and
 * path go in public fields, and SendPacket writes the prepared response in chunks, with
 * response_sent recording how far it got.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace cb0tServer
{
    internal class WebClientObject
    {
        public WebClientObject() { }

        public WebClientObject(Socket socket)
        {
            this.socket = socket;
            this.socket.Blocking = false; // WebServer reads Available bytes and expects WouldBlock when idle
            this.spawn_time = (int)Helpers.UnixTime();
        }

        public int receive_fails;
        public bool request_obtained;
        public Socket socket;
        public int spawn_time;
        public string method;
        public string path;
        public byte[] response;

        private List<byte> buffer = new List<byte>();
        private int response_sent;

        public void AddBytes(byte[] data)
        {
            this.buffer.AddRange(data);
        }

        public void Disconnect()
        {
            try
            {
                this.socket.Close();
            }
            catch { }

            this.socket = null;
        }

        public byte[] GetBytes()
        {
            // An empty buffer gives null instead of an empty array.
            if (this.buffer.Count == 0)
                return null;

            return this.buffer.ToArray();
        }

        public bool IsSet()
        {
            return this.socket != null;
        }

        public void RemoveBytes(int count)
        {
            this.buffer.RemoveRange(0, count);
        }

        public bool SendPacket()
        {
            // False means there is nothing left to send, including when no response is set yet, or
            // that the send failed.
            if (this.response == null || this.response_sent >= this.response.Length)
                return false;

            SocketError err = SocketError.Success;
            int sent = 0;

            try
            {
                // Each call sends at most 8192 bytes, so a 20000-byte response takes three full
                // sends (8192, 8192 and 3616), or more calls if the socket takes less.
                sent = this.socket.Send(this.response, this.response_sent, Math.Min(8192, this.response.Length - this.response_sent), SocketFlags.None, out err);
            }
            catch
            {
                return false;
            }

            // WouldBlock counts as success with 0 bytes sent, so response_sent stays put and the
            // caller can retry later.
            if (err != SocketError.Success && err != SocketError.WouldBlock)
                return false;

            this.response_sent += sent;
            return true;
        }
    }
}
