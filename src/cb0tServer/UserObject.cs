/*
 * Holds one connected chat client: its socket, profile and room state as public fields, plus
 * private lists for received bytes, queued packets and shared files. Received bytes are appended
 * to the inbound buffer, read whole with GetReceivedBytes and dropped from the front with
 * RemoveReceivedBytes. Packets queue under a lock, and DispatchOutboundPackets writes them in
 * order, keeping any unsent tail for its next call. Disconnect flushes the queue, then closes and
 * clears the socket, which IsSet then reports.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal class UserObject
    {
        private List<byte> inbound_buffer = new List<byte>();
        private List<byte[]> outbound_packets = new List<byte[]>();
        private List<SharedFileObject> shared_files = new List<SharedFileObject>();

        public UserObject() { }

        public UserObject(Socket socket, int id, int time)
        {
            this.socket = socket;
            // In non-blocking mode, Send returns at once with WouldBlock when the socket cannot
            // take more data, and DispatchOutboundPackets then stops until its next call.
            this.socket.Blocking = false;
            this.id = (ushort)id;
            this.session_spawn_time = time;
            this.physical_ip = ((IPEndPoint)socket.RemoteEndPoint).Address;
            // Local and node addresses start as IPAddress.Any and the strings as empty, not null.
            this.local_ip = IPAddress.Any;
            this.node_ip = IPAddress.Any;
            this.name = String.Empty;
            this.orgName = String.Empty;
            this.version = String.Empty;
            this.user_message = String.Empty;
        }
        public bool admin;
        public byte age;
        public bool antiflood;
        public bool auto_redirect;
        public byte[] avatar;
        public int avatar_count;
        public bool bansend;
        public bool browse;
        public bool cloaked;
        public bool connect4;
        public bool custom_client;
        public List<CustomEmoteItem> custom_emotes = new List<CustomEmoteItem>();
        public List<string> custom_tags = new List<string>();
        public byte country;
        public bool customname;
        public string customname_text;
        public ushort dc_port;
        public string dns_value;
        public bool echo;
        public string echo_text;
        public ushort files;
        public int files_checked;
        public int flood_count;
        public int flood_time;
        public byte[] font;
        public bool got_dns;
        public Guid guid;
        public bool host;
        public ushort id;
        public bool idle;
        public List<string> ignores = new List<string>();
        public bool ipsend;
        public bool kiddied;
        public int last_update_time;
        public byte level;
        public uint line_type;
        public IPAddress local_ip;
        public bool logged_in;
        public bool logsend;
        public bool lowered;
        public bool muzzled;
        public string name;
        public IPAddress node_ip;
        public ushort node_port;
        public string orgName;
        public bool painted;
        public string painted_text;
        public IPAddress physical_ip;
        public List<PingUserObject> pings = new List<PingUserObject>();
        public int receive_fails;
        public string region = String.Empty;
        public int session_spawn_time;
        public byte sex;
        public Socket socket;
        public bool supports_compression;
        public bool supports_custom_emotes;
        public bool translate;
        public int translate_type;
        public bool unicode;
        public string user_message;
        public string version;
        public bool voice_chat;
        public List<string> voice_chat_ignores = new List<string>();
        public bool voice_private_chat;
        public ushort vroom;
        public bool vspy;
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
            // With fewer than three bytes buffered, null is returned. Otherwise the result is a
            // copy of the whole buffer, which stays intact until RemoveReceivedBytes.
            if (this.inbound_buffer.Count < 3)
                return null;

            return this.inbound_buffer.ToArray();
        }

        public void RemoveReceivedBytes(ushort count)
        {
            // A count larger than the buffered length makes RemoveRange throw.
            this.inbound_buffer.RemoveRange(0, count);
        }

        public void SendOutboundPacket(byte[] data)
        {
            // DispatchOutboundPackets takes the same lock, so other threads can queue packets
            // while it sends.
            lock (this.outbound_packets)
                this.outbound_packets.Add(data);
        }

        public void DispatchOutboundPackets()
        {
            lock (this.outbound_packets)
            {
                while (this.outbound_packets.Count > 0)
                {
                    try
                    {
                        SocketError error;
                        // This Send overload reports socket errors, WouldBlock among them, through
                        // error and returns 0 instead of throwing. A full socket therefore ends
                        // the loop with the packet still queued.
                        int sent = this.socket.Send(this.outbound_packets[0], 0, this.outbound_packets[0].Length, SocketFlags.None, out error);

                        if (sent == 0)
                            return;

                        // A partial write keeps only the unsent tail at the head of the queue. For
                        // example, a 100-byte packet with 60 bytes sent leaves a 40-byte array to
                        // resume from.
                        if (sent < this.outbound_packets[0].Length)
                        {
                            byte[] rest = new byte[this.outbound_packets[0].Length - sent];
                            Array.Copy(this.outbound_packets[0], sent, rest, 0, rest.Length);
                            this.outbound_packets[0] = rest;
                            return;
                        }

                        Stats.BytesSent += (ulong)sent;
                        this.outbound_packets.RemoveAt(0);
                    }
                    catch
                    {
                        return;
                    }
                }
            }
        }

        public void Disconnect()
        {
            if (this.socket == null)
                return;

            try
            {
                // Blocking mode with a one-second send timeout lets the final flush wait for the
                // socket instead of stopping at the first WouldBlock.
                this.socket.Blocking = true;
                this.socket.SendTimeout = 1000;
                this.DispatchOutboundPackets();
                this.socket.Shutdown(SocketShutdown.Both);
            }
            catch { }

            try { this.socket.Close(); }
            catch { }

            // A null socket makes IsSet false and makes any later Disconnect return at once.
            this.socket = null;
        }

        public SharedFileObject[] GetFiles()
        {
            // An empty list gives null, not an empty array.
            if (this.shared_files.Count == 0)
                return null;

            return this.shared_files.ToArray();
        }

        public void AddFile(SharedFileObject file)
        {
            this.shared_files.Add(file);
            this.files = (ushort)this.shared_files.Count;
        }

        public void RemoveFile(SharedFileObject file)
        {
            // Every entry matching both the search text and the size is removed, and files is
            // recounted with a cast to ushort.
            this.shared_files.RemoveAll(x => x.search == file.search && x.size == file.size);
            this.files = (ushort)this.shared_files.Count;
        }
    }
}
