using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    /// <summary>
    /// A ping sent by #ping: the target's name and the time it was sent, in ms.
    /// </summary>
    internal class PingUserObject
    {
        public string name;
        public long timestamp;

        // a pending ping is found by the target's name alone (UserPool.BroadcastPingReply)
        public override bool Equals(object obj)
        {
            PingUserObject other = obj as PingUserObject;
            return other != null && other.name == this.name;
        }

        public override int GetHashCode()
        {
            return this.name == null ? 0 : this.name.GetHashCode();
        }
    }
}
