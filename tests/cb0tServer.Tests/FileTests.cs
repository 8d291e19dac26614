/*
 * Drives the room's file sharing end to end over real client connections: clients log in, share
 * files with frame 50, and then search with frame 60 or browse with frame 52. The tests check the
 * frames that come back and the sharer's file count in UserPool. File, Search and Browse build the
 * request payloads, and ShareThree shares a fixed set of three files. Start and Items read a
 * browse reply, so each browse sends one request and then calls Start before Items for the same
 * ident. Each test uses its own user names (f1, f2 and so on), so its lookups and counts don't mix
 * with other tests in the shared room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ares.PacketHandlers;
using Xunit;

namespace cb0tServer.Tests
{
    /// <summary>
    /// The server collection makes xUnit run these tests one after another against the one shared
    /// room, which matters here because a test changes static settings and counts files on users.
    /// </summary>
    [Collection("server")]
    public class FileTests
    {
        /// <summary>
        /// Each test gives its clients distinct loopback addresses, so the room sees them as
        /// separate users.
        /// </summary>
        private static AresClient Client(string ip)
        {
            return new AresClient(ip, CoreSettings.room_port);
        }

        [Fact]
        public void SharedFilesAreFoundBySearchUntilUnshared()
        {
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            {
                a.Login("f1 a");
                b.Login("f1 b");
                // ShareThree ends with Sync, so the count of three is read only after the room has
                // handled all three shares.
                ShareThree(a);
                Assert.Equal(3, UserPool.GetUserByName("f1 a").files);

                // The search for "sunset" matches "Sunset notes.txt" regardless of case, so a
                // single hit (61) is expected. It is read field by field: ident 7, type 6, the
                // size 1000 that File writes, the sharer's name, and then bytes that contain the
                // file name.
                b.Send(60, Search(7, "sunset"));
                AresDataPacket hit = b.WaitFor(61);
                Assert.Equal(7, hit.ReadInt16());
                Assert.Equal(6, hit.ReadByte());
                Assert.Equal(1000u, hit.ReadInt32());
                Assert.Equal("f1 a", hit.ReadString());
                Assert.Contains("Sunset", Encoding.UTF8.GetString(hit.ReadBytes()));
                // A frame 62 with the same ident follows the hits and closes the search.
                Assert.NotNull(b.WaitFor(62, p => p.ReadInt16() == 7));

                // Frame 51, with the same type and name as the share, removes the file, and Sync
                // lets the room handle it before the count is expected to drop to 2.
                a.Send(51, File(6, "Sunset notes.txt"));
                a.Sync();
                Assert.Equal(2, UserPool.GetUserByName("f1 a").files);
                b.Send(60, Search(8, "sunset"));
                // With the file gone, the same search finds nothing, so the first frame collected
                // is the closing 62.
                Assert.Equal(62, b.Collect(500)[0].Key);

                // type 8 finds the other files (0) of every sharing user
                ShareThree(b);
                // Both users now share Holiday.zip, so the type 8 search with empty text is
                // expected to give two hits, one for each sharer.
                b.Send(60, Search(9, "", 8));
                // Only hit frames are kept, so the closing 62 is left out of the count.
                List<byte[]> hits = b.Collect(500).Where(f => f.Key == 61).Select(f => f.Value).ToList();
                Assert.Equal(2, hits.Count);
                // Byte 2 of a hit payload is the file type, right after the 16-bit ident.
                Assert.All(hits, item => Assert.Equal(0, item[2]));
            }
        }

        [Fact]
        public void BrowseListsAllTypesOrOneType()
        {
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            {
                a.Login("f2 a");
                b.Login("f2 b");
                ShareThree(a);

                // Browse type 0 lists every file of "f2 a", so the start frame reports 3 and three
                // items follow.
                b.Send(52, Browse(1, 0, "f2 a"));
                Assert.Equal(3, Start(b, 1));
                Assert.Equal(3, Items(b, 1).Count);

                // Type 6 narrows the browse to the two documents, and byte 2 of each item, after
                // the ident, carries its type.
                b.Send(52, Browse(2, 6, "f2 a"));
                Assert.Equal(2, Start(b, 2));
                List<byte[]> items = Items(b, 2);
                Assert.Equal(2, items.Count);
                Assert.All(items, item => Assert.Equal(6, item[2]));
            }
        }

        [Fact]
        public void ACompressedClientGetsTheItemsInOnePacket80()
        {
            using (AresClient a = Client("127.0.0.2"))
            using (AresClient b = Client("127.0.0.3"))
            using (AresClient c = Client("127.0.0.4"))
            {
                a.Login("f3 a");
                b.Login("f3 b");
                // Only c logs in with the extra argument 6, and it alone is expected to receive
                // its items compressed.
                c.Login("f3 c", 6);
                ShareThree(a);

                // b browses first to capture the plain item payloads, which become the expected
                // bytes for c.
                b.Send(52, Browse(3, 0, "f3 a"));
                Start(b, 3);
                List<byte[]> plain = Items(b, 3);

                c.Send(52, Browse(3, 0, "f3 a"));
                Assert.Equal(3, Start(c, 3));
                // c gets a single frame 80 whose bytes, once zlib-decompressed, form a packet of
                // items; the browse end (53) still arrives as its own frame.
                AresDataPacket inner = new AresDataPacket(ZLib.Zlib.Decompress(c.WaitFor(80).ReadBytes(), true));
                Assert.NotNull(c.WaitFor(53));
                // Each inner item is a 16-bit length, the id 55, and then that many payload bytes,
                // which must equal b's item at the same position.
                for (int i = 0; i < 3; i++)
                {
                    ushort len = inner.ReadInt16();
                    Assert.Equal(55, inner.ReadByte());
                    Assert.Equal(plain[i], inner.ReadBytes(len));
                }
                // Nothing may follow the third item in the decompressed packet.
                Assert.Equal(0, inner.Remaining());
            }
        }

        [Fact]
        public void RefusedTypesAreDroppedAdminsHearOfSharesAndAbsentNamesFail()
        {
            // Documents are refused and share notices are switched on for this test only, and the
            // finally block puts both settings back for later tests in the shared room.
            CoreSettings.allow_documents = false;
            Settings.sharefiles = true;
            try
            {
                using (AresClient h = Client("127.0.0.1"))
                using (AresClient a = Client("127.0.0.2"))
                using (AresClient b = Client("127.0.0.3"))
                {
                    h.Login("f4 host");
                    a.Login("f4 a");
                    b.Login("f4 b");
                    ShareThree(a);
                    // The host collects announcements (44) and should hear about Holiday.zip but
                    // not about the refused document.
                    List<string> notices = h.Collect(500).Where(f => f.Key == 44).Select(f => Encoding.UTF8.GetString(f.Value)).ToList();
                    Assert.Contains(notices, n => n.Contains("f4 a is sharing Holiday"));
                    Assert.DoesNotContain(notices, n => n.Contains("Sunset"));

                    // Only the type 0 file was kept, so a full browse reports a count of 1 and
                    // lists one item.
                    b.Send(52, Browse(4, 0, "f4 a"));
                    Assert.Equal(1, Start(b, 4));
                    Assert.Single(Items(b, 4));

                    // Frame 54 carrying the request's ident is the answer both for a name that
                    // isn't in the room and for a user who shares nothing.
                    b.Send(52, Browse(5, 0, "f4 nobody"));
                    Assert.NotNull(b.WaitFor(54, p => p.ReadInt16() == 5));
                    b.Send(52, Browse(6, 0, "f4 b"));
                    Assert.NotNull(b.WaitFor(54, p => p.ReadInt16() == 6));
                }
            }
            finally
            {
                CoreSettings.allow_documents = true;
                Settings.sharefiles = false;
            }
        }

        // Two documents (6) and one other file (0), then waits until the room has them.
        private static void ShareThree(AresClient a)
        {
            a.Send(50, File(6, "Sunset notes.txt"));
            a.Send(50, File(6, "Recipes.doc"));
            a.Send(50, File(0, "Holiday.zip"));
            a.Sync();
        }

        // type, size, name length, name, then the metadata: a 20-byte hash and the title.
        internal static byte[] File(byte type, string name)
        {
            AresDataPacket p = new AresDataPacket();
            byte[] bytes = Encoding.UTF8.GetBytes(name);
            p.WriteByte(type);
            // Every file is given the size 1000, which the search test reads back from the hit.
            p.WriteInt32(1000);
            p.WriteInt16((ushort)bytes.Length);
            p.WriteBytes(bytes);
            p.WriteBytes(new byte[20]);
            p.WriteString(name);
            p.WriteByte(1);
            return p.ToByteArray();
        }

        private static byte[] Search(ushort ident, string text, byte type = 0)
        {
            AresDataPacket p = new AresDataPacket();
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // The payload is the ident, a zero byte, the type, and then the length-prefixed UTF-8
            // text.
            p.WriteInt16(ident);
            p.WriteByte(0);
            p.WriteByte(type);
            p.WriteInt16((ushort)bytes.Length);
            p.WriteBytes(bytes);
            return p.ToByteArray();
        }

        internal static byte[] Browse(ushort ident, byte type, string name)
        {
            AresDataPacket p = new AresDataPacket();
            // The payload is the ident, the type to list (0 for all types), and then the target
            // user's name.
            p.WriteInt16(ident);
            p.WriteByte(type);
            p.WriteString(name);
            return p.ToByteArray();
        }

        // The count of the browse start (56).
        private static int Start(AresClient c, ushort ident)
        {
            AresDataPacket start = c.WaitFor(56, p => p.ReadInt16() == ident);
            // The first read skips the ident, and the second read is the item count.
            start.ReadInt16();
            return start.ReadInt16();
        }

        // The payloads of the browse items (55) that come before the browse end (53).
        private static List<byte[]> Items(AresClient c, ushort ident)
        {
            List<byte[]> items = new List<byte[]>();
            // Collection stops at the first 53, so frames arriving after the browse end aren't
            // counted; bytes 0 and 1 of an item hold its ident.
            foreach (KeyValuePair<byte, byte[]> frame in c.Collect(500))
            {
                if (frame.Key == 53)
                    break;
                if (frame.Key == 55 && BitConverter.ToUInt16(frame.Value, 0) == ident)
                    items.Add(frame.Value);
            }
            return items;
        }
    }
}
