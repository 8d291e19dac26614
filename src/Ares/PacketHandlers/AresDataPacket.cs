/*
 * Builds and parses packet payloads in one growable byte list. Reads move a cursor forward from
 * the start, while writes always append at the end and leave the cursor alone. A packet made from
 * received bytes is read field by field, in the order the sender wrote them. A packet made empty
 * is filled with Write calls and then framed by ToAresPacket. A read past the end throws from the
 * underlying list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Ares.PacketHandlers
{
    /// <summary>
    /// Reads and writes the Ares wire format: integers little-endian, IPs as 4 bytes in network
    /// order, strings UTF-8 ended by a 0 byte. A frame is [u16 payload length][u8 id][payload].
    /// </summary>
    internal class AresDataPacket
    {
        private List<byte> data = new List<byte>();
        /// <summary>
        /// Index of the next unread byte; Read and Skip calls advance it and writes do not.
        /// </summary>
        private int position = 0;

        public AresDataPacket() { }

        public AresDataPacket(byte[] data)
        {
            this.data.AddRange(data);
        }

        public int GetByteCount()
        {
            return this.data.Count;
        }

        public int Remaining()
        {
            return this.data.Count - this.position;
        }

        public byte ReadByte()
        {
            return this.data[this.position++];
        }

        public byte[] ReadBytes()
        {
            return this.ReadBytes(this.Remaining());
        }

        public byte[] ReadBytes(int count)
        {
            byte[] result = this.data.GetRange(this.position, count).ToArray();
            this.position += count;
            return result;
        }

        public Guid ReadGuid()
        {
            return new Guid(this.ReadBytes(16));
        }

        public ushort ReadInt16()
        {
            ushort result = BitConverter.ToUInt16(this.ReadBytes(2), 0);
            return result;
        }

        public uint ReadInt32()
        {
            uint result = BitConverter.ToUInt32(this.ReadBytes(4), 0);
            return result;
        }

        public IPAddress ReadIP()
        {
            return new IPAddress(this.ReadBytes(4));
        }

        public string ReadString()
        {
            // Searches for the 0 terminator from the cursor onward: for bytes 41 42 00 at the
            // cursor, end is cursor+2, the two bytes decode to "AB", and the extra increment steps
            // over the 0.
            int end = this.data.IndexOf(0, this.position);
            string result;

            if (end == -1)
            {
                // With no terminator, the rest of the buffer is taken as the string.
                result = Encoding.UTF8.GetString(this.ReadBytes());
            }
            else
            {
                result = Encoding.UTF8.GetString(this.ReadBytes(end - this.position));
                this.position++;
            }

            return result;
        }

        public void SkipByte()
        {
            this.position++;
        }

        public void SkipBytes(int count)
        {
            this.position += count;
        }

        public void WriteByte(byte b)
        {
            this.data.Add(b);
        }

        public void WriteBytes(byte[] data)
        {
            this.data.AddRange(data);
        }

        public void WriteInt16(ushort value)
        {
            this.data.AddRange(BitConverter.GetBytes(value));
        }

        public void WriteInt32(uint value)
        {
            this.data.AddRange(BitConverter.GetBytes(value));
        }

        public void WriteIP(IPAddress ip)
        {
            this.data.AddRange(ip.GetAddressBytes());
        }

        public void WriteString(string text)
        {
            this.WriteString(text, true);
        }

        public void WriteString(string text, bool null_terminated)
        {
            // A null text is written as empty, so with the terminator it still takes one byte.
            this.data.AddRange(Encoding.UTF8.GetBytes(text ?? ""));

            if (null_terminated)
                this.data.Add(0);
        }

        public byte[] ToByteArray()
        {
            return this.data.ToArray();
        }

        public byte[] ToAresPacket(byte id)
        {
            List<byte> result = new List<byte>();
            // The length prefix counts only the payload, not the 3 header bytes: a 5-byte payload
            // with id 10 becomes 05 00 0A and then the 5 bytes on a little-endian host, since
            // BitConverter uses host byte order.
            result.AddRange(BitConverter.GetBytes((ushort)this.data.Count));
            result.Add(id);
            result.AddRange(this.data);
            return result.ToArray();
        }
    }
}
