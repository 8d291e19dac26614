/*
 * Logs a console client in on the port after the room's, then checks what the room sends it, what
 * it passes on to users and what it copies back. All these tests share the one in-process room of
 * the server collection. Console builds an id-1 login packet from a random 16-byte GUID and a
 * protocol version. It returns without waiting for an answer, so each test checks the reply it
 * expects.
 */
using System;
using Ares.PacketHandlers;
using Xunit;

namespace cb0tServer.Tests
{
    [Collection("server")]
    public class ScasTests
    {
        private static AresClient Console(ushort version)
        {
            AresClient console = new AresClient("127.0.0.1", CoreSettings.room_port + 1);
            AresDataPacket p = new AresDataPacket();
            p.WriteBytes(Guid.NewGuid().ToByteArray());
            p.WriteInt16(version);
            console.Send(1, p.ToByteArray());
            return console;
        }

        [Fact]
        public void LoginGetsAckUserListTopicAndUrl()
        {
            using (AresClient user = new AresClient("127.0.0.2", CoreSettings.room_port))
            {
                user.Login("scas user");

                using (AresClient console = Console(CoreSettings.scas_version))
                {
                    // The id-2 answer must echo the version; the id-3 packet carries a 16-bit
                    // value before the name of the user who logged in beforehand.
                    Assert.NotNull(console.WaitFor(2, p => p.ReadInt16() == CoreSettings.scas_version));
                    Assert.NotNull(console.WaitFor(3, p => { p.ReadInt16(); return p.ReadString() == "scas user"; }));
                    Assert.NotNull(console.WaitFor(4));
                    Assert.NotNull(console.WaitFor(10));
                    Assert.NotNull(console.WaitFor(20));
                }
            }
        }

        [Fact]
        public void WrongVersionIsDisconnected()
        {
            // The cast wraps within the ushort range, so a version of 65535 becomes 0; either way
            // the room must close the connection.
            using (AresClient console = Console((ushort)(CoreSettings.scas_version + 1)))
                Assert.True(console.Closed());
        }

        [Fact]
        public void AnnounceAndPMFromTheConsoleReachTheUser()
        {
            using (AresClient user = new AresClient("127.0.0.2", CoreSettings.room_port))
            using (AresClient console = Console(CoreSettings.scas_version))
            {
                user.Login("scas target");
                Assert.NotNull(console.WaitFor(4));
                // The id can be read from UserPool directly only because the room runs inside the
                // test process.
                ushort id = UserPool.GetUserByName("scas target").id;

                console.SendText(30, "console announce");
                Assert.True(user.WaitAnnounce("console announce"));

                // An id-55 packet addresses a user by id and names a sender; the user must get it
                // as an id-25 private message from that sender.
                AresDataPacket pm = new AresDataPacket();
                pm.WriteInt16(id);
                pm.WriteString("console");
                pm.WriteString("console pm");
                console.Send(55, pm.ToByteArray());
                Assert.True(user.WaitFrom(25, "console", "console pm"));
            }
        }

        [Fact]
        public void TextCommandsAndHostPMsAreCopiedOnlyToLoggedInConsoles()
        {
            using (AresClient user = new AresClient("127.0.0.2", CoreSettings.room_port))
            using (AresClient host = new AresClient("127.0.0.1", CoreSettings.room_port))
            using (AresClient waiting = new AresClient("127.0.0.1", CoreSettings.room_port + 1))
            using (AresClient console = Console(CoreSettings.scas_version))
            {
                user.Login("scas talker");
                host.Login("scas host");
                Assert.NotNull(console.WaitFor(4));

                user.SendText(10, "copied text");
                // Ordinary text (id 10) must come back as id 40 with a 16-bit value ahead of the
                // text, while a #-command comes back as id 45.
                Assert.NotNull(console.WaitFor(40, p => { p.ReadInt16(); return p.ReadString() == "copied text"; }));

                user.SendText(10, "#help");
                Assert.NotNull(console.WaitFor(45, p => p.ReadString().Contains("#help")));

                host.SendText(25, CoreSettings.room_bot, "hello bot");
                Assert.NotNull(console.WaitFor(50, p => { p.ReadInt16(); return p.ReadString() == "hello bot"; }));

                Assert.Empty(waiting.Collect(300));
            }
        }
    }
}
