using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using cb0tServer;

namespace Ares.ServerComponents
{
    internal class LinkClient
    {
        public bool Connected;
        public List<byte> inbound_buffer;
        public int last_update_received_time;
        public int last_update_sent_time;
        public bool logged_in;
        public LinkClient.DialMode mode;
        public string room_name;
        public int session_spawn_time;
        public Socket socket;
        public int zeros;
        public bool AddNewLinkedUser(LinkedUserObject user) { return false; }
        public void AddReceivedBytes(byte[] data) { }
        public void Disconnect() { }
        public void DispatchOutboundPackets() { }
        public LinkedUserObject[] GetLinkedUsers() { return null; }
        public byte[] GetReceivedBytes() { return null; }
        public LinkedUserObject GetUser(string name) { return null; }
        public bool IsLinking() { return false; }
        public bool IsSet() { return false; }
        public void PartAndDisconnect() { }
        public string RemoveLinkedUser(string name) { return null; }
        public void RemoveReceivedBytes(ushort count) { }
        public void SendOutboundPacket(byte[] data) { }
        public void SetRoomInfo() { }

        public enum DialMode
        {
            Connect,
            Listen,
            None
        }
    }
}
