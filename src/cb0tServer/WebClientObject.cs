using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal class WebClientObject
    {
        public WebClientObject() { }
        public WebClientObject(Socket socket) { }
        public int receive_fails;
        public bool request_obtained;
        public Socket socket;
        public int spawn_time;
        public void AddBytes(byte[] data) { }
        public void Disconnect() { }
        public byte[] GetBytes() { return null; }
        public bool IsSet() { return false; }
        public void RemoveBytes(int count) { }
        public bool SendPacket() { return false; }
    }
}
