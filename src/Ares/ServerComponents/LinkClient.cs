/*
 * Holds one link between this room and another room. The link is either dialled from here
 * (DialMode.Connect) or accepted from a room that logged in as a link (DialMode.Accept). Sending,
 * dispatching and closing all go through a UserObject session that holds the socket, so the link
 * reuses the per-user queue code. Received bytes collect in inbound_buffer; a caller takes them
 * with GetReceivedBytes and drops consumed bytes from the front with RemoveReceivedBytes.
 * Disconnect resets everything, so IsSet and IsLinking both report false afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using cb0tServer;

namespace Ares.ServerComponents
{
    /// <summary>
    /// The room link session: the socket to the linked room, its queues and the linked room's users.
    /// </summary>
    internal class LinkClient
    {
        public const ushort protocol_version = 0x0BE1;

        public bool Connected;
        /// <summary>
        /// Raw bytes not yet parsed; a partial frame stays here until the rest of it arrives.
        /// </summary>
        public List<byte> inbound_buffer = new List<byte>();
        public int last_update_received_time;
        public int last_update_sent_time;
        public bool logged_in;
        public LinkClient.DialMode mode;
        public string room_name;
        public int session_spawn_time;
        public Socket socket;
        public int zeros;
        public ChannelListItem room;

        private IPAddress ip;
        private ushort port;
        private UserObject session = new UserObject(); // queues, sends and closes for the socket as for a user
        private List<LinkedUserObject> users = new List<LinkedUserObject>();

        public LinkClient() { }

        // dials the room and queues the link login; ServiceLinkSocket polls the connect
        public LinkClient(ChannelListItem target, int time)
        {
            this.mode = DialMode.Connect;
            this.ip = target.externalIp;
            this.port = target.port;
            this.room_name = target.name;
            this.session_spawn_time = this.last_update_received_time = this.last_update_sent_time = time;
            this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Non-blocking, so Connect returns at once and any exception it raises is swallowed
            // below, and the login packet is queued on the session rather than written now.
            this.socket.Blocking = false;

            try { this.socket.Connect(new IPEndPoint(this.ip, this.port)); }
            catch { }

            // The session must hold the socket before the login is queued, because its send and
            // close act on that socket.
            this.session.socket = this.socket;

            this.SendOutboundPacket(ServerOutboundPackets.LinkLoginPacket(0x64));
        }

        // a room that dialled this one, with the session its link login came on and the port it gave
        public LinkClient(UserObject client, ushort port, int time)
        {
            this.mode = DialMode.Accept;
            this.session = client;
            this.socket = client.socket;
            // The accepted socket is already open, so the link counts as connected from the start,
            // unlike the dialled case.
            this.Connected = true;
            this.ip = client.physical_ip;
            this.port = port;
            this.session_spawn_time = this.last_update_received_time = this.last_update_sent_time = time;
        }

        public bool AddNewLinkedUser(LinkedUserObject user)
        {
            // Names are unique within a link: a user whose name is already present is refused, and
            // the caller gets false.
            if (this.GetUser(user.name) != null)
                return false;

            this.users.Add(user);
            return true;
        }

        public void AddReceivedBytes(byte[] data)
        {
            this.inbound_buffer.AddRange(data);
        }

        public void Disconnect()
        {
            this.session.Disconnect();
            // Clearing the socket makes IsSet false; users are dropped without part notices,
            // unlike in PartAndDisconnect.
            this.socket = null;
            this.Connected = false;
            this.logged_in = false;
            this.users.Clear();
            this.inbound_buffer.Clear();
        }

        public void DispatchOutboundPackets()
        {
            this.session.DispatchOutboundPackets();
        }

        public LinkedUserObject[] GetLinkedUsers()
        {
            return this.users.ToArray();
        }

        public byte[] GetReceivedBytes()
        {
            // Fewer than 3 bytes cannot hold a 2-byte length and a 1-byte id, so null means wait
            // for more; otherwise the whole buffer is returned, which may hold several frames or a
            // partial one.
            if (this.inbound_buffer.Count < 3)
                return null;

            return this.inbound_buffer.ToArray();
        }

        public LinkedUserObject GetUser(string name)
        {
            return this.users.Find(x => x.name == name);
        }

        public bool IsLinking()
        {
            return this.Connected && this.logged_in;
        }

        public bool IsSet()
        {
            return this.socket != null;
        }

        // room 0 loses the linked users it shows, then the session ends
        public void PartAndDisconnect()
        {
            foreach (LinkedUserObject user in this.users)
            {
                // Only visible users get a part packet and have their link ignore removed.
                if (user.visible)
                {
                    UserPool.RemoveLinkIgnore(user.name);
                    UserPool.Broadcast(0, ServerOutboundPackets.LinkPartPacket(user.name));
                    SCASPool.Broadcast(SCASOutboundPackets.LinkPartedItem(user.name));
                }
            }

            this.Disconnect();
        }

        public string RemoveLinkedUser(string name)
        {
            LinkedUserObject user = this.GetUser(name);

            if (user == null)
                return null;

            this.users.Remove(user);
            return user.name;
        }

        public void RemoveReceivedBytes(ushort count)
        {
            // Removes consumed bytes from the front; a count larger than the buffer throws.
            this.inbound_buffer.RemoveRange(0, count);
        }

        public void SendOutboundPacket(byte[] data)
        {
            this.session.SendOutboundPacket(data);
        }

        // the linked room as a channel list item, once its name is known (#linkhash, #linkinfo)
        public void SetRoomInfo()
        {
            // Stored with an empty topic, zero users and IPAddress.Any as the second address; the
            // port is the one dialled, or the one the accepting room was given.
            this.room = new ChannelListItem(this.room_name, String.Empty, this.port, 0, this.ip, IPAddress.Any);
        }

        public enum DialMode
        {
            Connect,
            Accept
        }
    }
}
