using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal class SCASObject
    {
        public SCASObject() { }
        public SCASObject(Socket socket, int id, int time) { }
        public bool logged_in;
        public int receive_fails;
        public Guid scas_guid;
        public ushort scas_version;
        public int session_spawn_time;
        public Socket socket;
        public void AddReceivedBytes(byte[] data) { }
        public void Disconnect() { }
        public void DispatchOutboundPackets() { }
        public byte[] GetReceivedBytes() { return null; }
        public bool IsSet() { return false; }
        public void RemoveReceivedBytes(ushort count) { }
    }
}
