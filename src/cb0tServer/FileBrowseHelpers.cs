/*
 * Handles shared-file traffic: it turns a client's file announcement into a SharedFileObject
 * filtered by the CoreSettings type switches, answers searches by scanning every eligible user's
 * files, and answers browse requests for a local user, for the room bot, or by forwarding the
 * request over a server link. Answers coming from a linked server go back through
 * ProcessLinkedBrowseRequest. Browse replies follow one order: a start packet with the item count,
 * the item packets, then an end packet. Searches stream matching items and finish with an end
 * packet. When compression is on, item bytes collect in a buffer that is compressed and sent each
 * time it passes 800 bytes, and once more for any remainder before the closing packet.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace cb0tServer
{
    class FileBrowseHelpers
    {
        // when receiving a browse request from a linked server (another server)
        public static void ProcessLinkedBrowseRequest(Ares.ServerComponents.LinkClient link, string requester, UserObject tUser, ushort ident, byte mime, bool compress)
        {
            // An unknown target is answered with an error packet carrying the same requester and
            // ident, so the remote side can close that request.
            if (tUser == null)
            {
                link.SendOutboundPacket(ServerOutboundPackets.LinkBrowseError(requester, ident));
                return;
            }

            SharedFileObject[] sfobjs = tUser.GetFiles();
            List<byte> outbuffer = new List<byte>();

            // A null file list is answered as an empty browse (start with count 0, then end),
            // unlike the local path in ProcessBrowseRequest, which sends a fail packet.
            if (sfobjs == null)
            {
                link.SendOutboundPacket(ServerOutboundPackets.LinkBrowseStart(requester, ident, 0));
                link.SendOutboundPacket(ServerOutboundPackets.LinkBrowseEnd(requester, ident));
                return;
            }
            // A mime of 255 means all types; ProcessBrowseRequest turns a client's 0x00 into 0xff
            // before forwarding, so such requests land here.
            if (mime == 255)
            {
                // The count is cast to ushort, so a list of more than 65535 files would wrap
                // around in the announced count.
                link.SendOutboundPacket(ServerOutboundPackets.LinkBrowseStart(requester, ident, (ushort)sfobjs.Length));

                foreach (SharedFileObject sfobj in sfobjs)
                {
                    byte[] outp = ServerOutboundPackets.BrowseItemPacket(ident, sfobj);
                    if (compress)
                    {
                        // Each item is first wrapped in a LinkDataToTarget addressed to the
                        // requester, so one compressed block can hold several wrapped item
                        // packets.
                        outbuffer.AddRange(ServerOutboundPackets.LinkDataToTarget(requester, outp));

                        // The size check runs after appending, so a block can pass 800 by up to
                        // one item; for example, 790 buffered bytes plus a 30-byte item gives 820,
                        // which is compressed and sent at once.
                        if (outbuffer.Count > 800)
                        {
                            outp = ServerOutboundPackets.CompressPacket(outbuffer.ToArray());
                            outbuffer.Clear();
                            link.SendOutboundPacket(outp);
                        }
                    }
                    else
                    {
                        link.SendOutboundPacket(ServerOutboundPackets.LinkDataToTarget(requester, outp));
                    }
                }

                // The leftover buffer is flushed before the end packet, so the end always arrives
                // after every item.
                if (compress && outbuffer.Count > 0)
                {
                    byte[] outp = ServerOutboundPackets.CompressPacket(outbuffer.ToArray());
                    outbuffer.Clear();
                    link.SendOutboundPacket(outp);
                }

                link.SendOutboundPacket(ServerOutboundPackets.LinkBrowseEnd(requester, ident));
            }
            else
            {
                // FileCount announces only the files whose type equals mime, which matches the
                // number of items the loop below sends.
                link.SendOutboundPacket(ServerOutboundPackets.LinkBrowseStart(requester, ident, FileCount(sfobjs, mime)));

                foreach (SharedFileObject sfobj in sfobjs)
                {
                    if (sfobj.type == mime)
                    {
                        byte[] outp = ServerOutboundPackets.BrowseItemPacket(ident, sfobj);
                        if (compress)
                        {
                            outbuffer.AddRange(ServerOutboundPackets.LinkDataToTarget(requester, outp));
                            if (outbuffer.Count > 800)
                            {
                                outp = ServerOutboundPackets.CompressPacket(outbuffer.ToArray());
                                outbuffer.Clear();
                                link.SendOutboundPacket(outp);
                            }
                        }
                        else
                        {
                            link.SendOutboundPacket(ServerOutboundPackets.LinkDataToTarget(requester, outp));
                        }
                    }
                }

                if (compress && outbuffer.Count > 0)
                {
                    byte[] outp = ServerOutboundPackets.CompressPacket(outbuffer.ToArray());
                    outbuffer.Clear();
                    link.SendOutboundPacket(outp);
                }

                link.SendOutboundPacket(ServerOutboundPackets.LinkBrowseEnd(requester, ident));
            }
        }

        // when a client hosts something
        // builds files from packet
        public static SharedFileObject CreateFileObject(Ares.PacketHandlers.AresDataPacket packet)
        {
            // Reads in protocol order: the type byte, a 32-bit size, a 16-bit length followed by
            // that many filename bytes, and then every remaining byte as metadata.
            byte type = packet.ReadByte();
            uint size = packet.ReadInt32();
            ushort filenamelen = packet.ReadInt16();
            byte[] filename = packet.ReadBytes(filenamelen);
            // The filename is uppercased; ProcessSearchRequest uppercases the query the same way
            // before matching.
            string str_filename = Encoding.UTF8.GetString(filename).ToUpper();
            byte[] metaextra = packet.ReadBytes();

            // The metadata is wrapped in a fresh packet so the skips below count from its first
            // byte; the untouched metaextra array is still what is stored in the SharedFileObject.
            packet = new Ares.PacketHandlers.AresDataPacket(metaextra); // rebuild our packet
            string formatname;

            // Each listed type returns null when its CoreSettings switch is off; otherwise a
            // fixed-length header for that type is skipped before the format name. Types 0x02 and
            // 0x07 are both governed by allow_images and skip 25 bytes. Unlisted types such as
            // 0x04 skip nothing and are accepted whatever the settings.
            switch (type)
            {
                case 0x00: 
                    if(!CoreSettings.allow_other)
                        return null;
                    packet.SkipBytes(20); 
                    break;
                case 0x01: 
                    if(!CoreSettings.allow_audio)
                        return null;
                    packet.SkipBytes(24); 
                    break;
                case 0x02:
                    if (!CoreSettings.allow_images)
                        return null;
                    packet.SkipBytes(25); 
                    break;
                case 0x03: 
                    if(!CoreSettings.allow_software)
                        return null;
                    packet.SkipBytes(20); 
                    break;
                case 0x05:
                    if (!CoreSettings.allow_video)
                        return null;
                    packet.SkipBytes(26); 
                    break;
                case 0x06: 
                    if(!CoreSettings.allow_documents)
                        return null; 
                    packet.SkipBytes(20); 
                    break;
                case 0x07:
                    if (!CoreSettings.allow_images)
                        return null;
                    packet.SkipBytes(25); 
                    break;
            }

            // The bytes left after the type-specific skip hold the format name.
            formatname = FileItemFormatName(packet.ReadBytes());

            // Callers get null instead of an object whenever the type was disallowed above.
            return new SharedFileObject(type, size, metaextra, formatname, str_filename);
        }

        // takes file metadata and parses it into a formatted string for searches...
        private static string FileItemFormatName(byte[] data)
        {
            // The name ends at the first 0x01 byte. A missing marker (index -1) or one at position
            // 0 gives an empty string.
            List<byte> databytes = new List<byte>(data);

            int index = databytes.IndexOf(0x01);
            if (index < 1)
                return string.Empty;

            // The range stops one byte short of the marker, dropping the byte just before it. For
            // example, [41 42 43 00 01] has index 4, so bytes 0 to 2 are kept and decode to "ABC".
            // An index of 1 gives an empty range.
            byte[] name_bytes = databytes.GetRange(0, (index - 1)).ToArray();

            return Encoding.UTF8.GetString(name_bytes);
        }

        // when a client does a file search on the server
        public static void ProcessSearchRequest(UserObject userobj, Ares.PacketHandlers.AresDataPacket packet)
        {
            // The order is an ident, one skipped byte, the search type, then a 16-bit length
            // followed by that many UTF-8 query bytes.
            ushort ident = packet.ReadInt16();
            packet.SkipByte();
            byte sType = packet.ReadByte();
            ushort charlen = packet.ReadInt16();
            byte[] databytes = packet.ReadBytes(charlen);
            string searchString = Encoding.UTF8.GetString(databytes).ToUpper(); // uppercase to match the uppercased search names
            List<byte> outbuffer = new List<byte>(); // our outbuffer for compression
            SharedFileObject[] sfobjs;

            // Only users who are set, logged in and allow browsing are searched. One buffer is
            // shared across all users, so a compressed block can mix hits from several users.
            foreach (UserObject user in UserPool.Users)
            {
                if (user.IsSet() && user.logged_in && user.browse)
                {
                    sfobjs = user.GetFiles();
                    if (sfobjs != null)
                    {
                        // Types 0x00 and 0xff match any file type; any other value must equal the
                        // file's type, with 0x08 matched as type 0x00.
                        if (sType == 0x00 || sType == 0xff)
                        {
                            for (int i = 0; i < sfobjs.Length; i++)
                            {
                                // This is a substring test on the file's search text. An empty
                                // query has index 0 in every string, so it matches every file.
                                if (sfobjs[i].search.IndexOf(searchString) > -1)
                                {
                                    byte[] outp = ServerOutboundPackets.SearchItemPacket(ident, user, sfobjs[i]);
                                    if (userobj.supports_compression)
                                    {
                                        outbuffer.AddRange(outp);
                                        if (outbuffer.Count > 800)
                                        {
                                            outp = ServerOutboundPackets.CompressPacket(outbuffer.ToArray());
                                            outbuffer.Clear();
                                            userobj.SendOutboundPacket(outp);
                                        }
                                    }
                                    else
                                    {
                                        userobj.SendOutboundPacket(outp);
                                    }
                                }
                            }
                        }
                        else
                        {
                            byte fType = sType;
                            // 0x08 is mapped to 0x00 here, the same mapping the browse path
                            // applies.
                            if (fType == 0x08) { fType = 0x00; }
                            for (int i = 0; i < sfobjs.Length; i++)
                            {
                                if (sfobjs[i].type == fType && sfobjs[i].search.IndexOf(searchString) > -1)
                                {
                                    byte[] outp = ServerOutboundPackets.SearchItemPacket(ident, user, sfobjs[i]);
                                    if (userobj.supports_compression)
                                    {
                                        outbuffer.AddRange(outp);
                                        if (outbuffer.Count > 800)
                                        {
                                            outp = ServerOutboundPackets.CompressPacket(outbuffer.ToArray());
                                            outbuffer.Clear();
                                            userobj.SendOutboundPacket(outp);
                                        }
                                    }
                                    else
                                    {
                                        userobj.SendOutboundPacket(outp);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The remainder is flushed first, and the end packet is sent even when nothing
            // matched, so the client always gets an end for its ident.
            if (userobj.supports_compression && outbuffer.Count > 0)
            {
                byte[] outp = ServerOutboundPackets.CompressPacket(outbuffer.ToArray());
                outbuffer.Clear();
                userobj.SendOutboundPacket(outp);
            }

            userobj.SendOutboundPacket(ServerOutboundPackets.SearchEndPacket(ident));
        }

        // when a client browses something on the server (another client)
        public static void ProcessBrowseRequest(Ares.ServerComponents.LinkClient link, UserObject userobj, Ares.PacketHandlers.AresDataPacket packet)
        {
            // order of read is critical to protocol
            ushort ident = packet.ReadInt16();
            // The type byte must be read between the ident and the nick, or the nick would be
            // parsed from the wrong offset.
            byte sType = packet.ReadByte();
            string nick = packet.ReadString();

            // A request for the room bot's name is answered with a single file built here, so no
            // user lookup happens.
            if (nick == CoreSettings.room_bot)
            {
                SharedFileObject sfobj = new SharedFileObject();
                sfobj.search = CoreSettings.room_bot;
                sfobj.size = 69;
                sfobj.type = 0x00;

                // The start count of 1 matches the single item sent next.
                userobj.SendOutboundPacket(ServerOutboundPackets.BrowseStartPacket(ident, 1));
                sfobj.name = "sb0t 4.60";
                sfobj.content = ServerOutboundPackets.BrowseBotFile(sfobj);
                userobj.SendOutboundPacket(ServerOutboundPackets.BrowseItemPacket(ident, sfobj));
                userobj.SendOutboundPacket(ServerOutboundPackets.BrowseEndPacket(ident));

                return;
            }

            // Local users are looked up first; only when the name is not local is the link
            // consulted.
            UserObject tUser = UserPool.GetUserByName(nick);
            if (tUser == null)
            {
                if (link.IsLinking())
                {
                    LinkedUserObject target = link.GetUser(nick);
                    if (target == null)
                    {
                        userobj.SendOutboundPacket(ServerOutboundPackets.BrowseFailPacket(ident));
                        return;
                    }
                    // These two lines translate the type for the linked server, and their order
                    // matters. With this order, 0x00 becomes 0xff (all types) and 0x08 becomes
                    // 0x00. If the lines were swapped, a client's 0x08 would become 0x00 and then
                    // 0xff, turning a single-type request into an all-types one.
                    if (sType == 0x00) { sType = 0xff; }
                    if (sType == 0x08) { sType = 0x00; }
                    link.SendOutboundPacket(ServerOutboundPackets.LinkBrowseRequest(userobj, target, ident, sType));
                }
                else
                {
                    userobj.SendOutboundPacket(ServerOutboundPackets.BrowseFailPacket(ident));
                }

                return;
            }

            // A target with a null file list gets a fail packet here, whereas the linked path
            // answers the same case with an empty browse.
            SharedFileObject[] sfobjs = tUser.GetFiles();
            List<byte> outbuffer = new List<byte>();

            if (sfobjs == null)
            {
                userobj.SendOutboundPacket(ServerOutboundPackets.BrowseFailPacket(ident));
                return;
            }

            if (sType == 0x00 || sType == 0xff)
            {
                // The full list length is announced, cast to ushort, because every file is sent in
                // this branch.
                userobj.SendOutboundPacket(ServerOutboundPackets.BrowseStartPacket(ident, (ushort)sfobjs.Length));
                for (int i = 0; i < sfobjs.Length; i++)
                {
                    byte[] outp = ServerOutboundPackets.BrowseItemPacket(ident, sfobjs[i]);
                    if (userobj.supports_compression)
                    {
                        outbuffer.AddRange(outp);
                        if (outbuffer.Count > 800)
                        {
                            outp = ServerOutboundPackets.CompressPacket(outbuffer.ToArray());
                            outbuffer.Clear();
                            userobj.SendOutboundPacket(outp);
                        }
                    }
                    else
                    {
                        userobj.SendOutboundPacket(outp);
                    }
                }

                if (userobj.supports_compression && outbuffer.Count > 0)
                {
                    byte[] outp = ServerOutboundPackets.CompressPacket(outbuffer.ToArray());
                    outbuffer.Clear();
                    userobj.SendOutboundPacket(outp);
                }

                userobj.SendOutboundPacket(ServerOutboundPackets.BrowseEndPacket(ident));

            }
            else
            {
                // As in search, 0x08 selects files of type 0x00, and the announced count uses the
                // mapped type so it matches the items sent.
                if (sType == 0x08) { sType = 0x00; }
                userobj.SendOutboundPacket(ServerOutboundPackets.BrowseStartPacket(ident, FileCount(sfobjs, sType)));
                for (int i = 0; i < sfobjs.Length; i++)
                {
                    if (sfobjs[i].type == sType)
                    {
                        byte[] outp = ServerOutboundPackets.BrowseItemPacket(ident, sfobjs[i]);
                        if (userobj.supports_compression)
                        {
                            outbuffer.AddRange(outp);
                            if (outbuffer.Count > 800)
                            {
                                outp = ServerOutboundPackets.CompressPacket(outbuffer.ToArray());
                                outbuffer.Clear();
                                userobj.SendOutboundPacket(outp);
                            }
                        }
                        else
                        {
                            userobj.SendOutboundPacket(outp);
                        }
                    }
                }

                if (userobj.supports_compression && outbuffer.Count > 0)
                {
                    byte[] outp = ServerOutboundPackets.CompressPacket(outbuffer.ToArray());
                    outbuffer.Clear();
                    userobj.SendOutboundPacket(outp);
                }

                userobj.SendOutboundPacket(ServerOutboundPackets.BrowseEndPacket(ident));
            }
        }

        /// <summary>
        /// The last character is uppercased; the input is kept if it is '3' (code 51) or a letter A
        /// to Z (65 to 90), otherwise it is dropped. For example, "SONG.MP3" stays whole and "ABC!"
        /// becomes "ABC". An empty string makes Substring throw, and the catch returns the input
        /// unchanged.
        /// </summary>
        private static string FormatFileName(string input)
        {
            try
            {
                int cp = char.Parse(input.Substring(input.Length - 1).ToUpper());
                if (cp == 51 || (cp >= 65 && cp <= 90))
                    return input;
                else
                    return input.Substring(0, input.Length - 1);
            }
            catch
            {

            }
            return input;
        }

        // counts the amount of files of specified FileType
        private static ushort FileCount(SharedFileObject[] files, byte filetype)
        {
            // Counts exact type matches. The counter is a ushort, so counting past 65535 would
            // wrap to 0.
            ushort ret = 0;
            for (int i = 0; i < files.Length; i++)
                if (files[i].type == filetype)
                    ret++;
            return ret;
        }
    }
}
