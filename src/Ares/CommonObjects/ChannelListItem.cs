/*
 * Holds one entry of a channel list (name, topic, port, user count, external and local address),
 * built either from given values or with a randomly generated local address.
 */
using System;
using System.Net;

namespace Ares.CommonObjects
{
    public class ChannelListItem
    {
        public string name;
        public string topic;
        public UInt16 port;
        public UInt16 users;
        public IPAddress externalIp;
        public IPAddress localIp;
        public bool auto = false;

        public string last = string.Empty;

        public ChannelListItem()
        {
            // The generator is seeded from Helpers.UnixTime, so items built while that value is
            // unchanged get the same generated local address.
            Random randy = new Random((int)cb0tServer.Helpers.UnixTime());
            byte[] ip_address = new byte[4];
            for (int i = 0; i < 4; i++)
                ip_address[i] = (byte)(randy.NextDouble() * 256);
            localIp = new IPAddress(ip_address);
        }

        public ChannelListItem(string name, string topic, UInt16 port, UInt16 users, IPAddress externalIp, IPAddress localIp)
        {
            this.name = name;
            this.topic = topic;
            this.port = port;
            this.users = users;
            this.externalIp = externalIp;
            this.localIp = localIp;
        }
    }
}
