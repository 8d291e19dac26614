/*
 * Holds every client session in a fixed array of 700 UserObject slots and answers room-wide
 * questions by scanning it. Most methods skip slots whose IsSet is false and users not yet
 * logged_in. They then filter by virtual room, flags, ignore lists or level before sending a
 * packet or returning a match. Lookups return the first match in slot order, or null when none is
 * found. GetNextAvailableSocketId returns a free slot index, and several methods index the array
 * directly by a user's id, so they rely on a user's id being its slot index.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;

namespace cb0tServer 
{

    class UserPool
    {
        /// <summary>
        /// The loops call IsSet on each slot without a null check, so slots are expected to always
        /// hold objects. IsSet, not null, marks a slot as in use. UserCount alone also checks for
        /// null.
        /// </summary>
        public static UserObject[] Users = new UserObject[700];

        /// <summary>
        /// Shared by both RandomUser overloads and seeded from the Unix time, so two runs started
        /// in the same second draw the same sequence.
        /// </summary>
        private static Random rnd = new Random((int)Helpers.UnixTime());


        /// <summary>
        /// Sends the same byte array to every logged-in user in every virtual room.
        /// </summary>
        public static void Broadcast(byte[] data)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        usr.SendOutboundPacket(data);
        }

        public static void Broadcast(UInt16 vroom, byte[] data)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.vroom == vroom)
                            usr.SendOutboundPacket(data);

        }

        public static void BroadcastToVroomCustomEmotes(UInt16 vroom, byte[] data)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.vroom == vroom)
                            if (usr.supports_custom_emotes)
                                usr.SendOutboundPacket(data);


        }


        /// <summary>
        /// Sends userobj one CustomEmoteItem packet per emote of each emote-capable user in its
        /// room, including userobj's own emotes when it qualifies.
        /// </summary>
        public static void SendCustomEmotes(UserObject userobj)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.vroom == userobj.vroom)
                            if (usr.supports_custom_emotes)
                                foreach (CustomEmoteItem emote in usr.custom_emotes)
                                    userobj.SendOutboundPacket(ServerOutboundPackets.CustomEmoteItem(usr, emote));

        }


        public static void BroadcastUnignored(UserObject sender, byte[] data)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.vroom == sender.vroom)
                            if (!usr.ignores.Contains(sender.name))
                                usr.SendOutboundPacket(data);
        }

        /// <summary>
        /// Each recipient gets one of two packets. Users tagged cb0t_no_custom_names receive org as
        /// ordinary public text under the sender's name; everyone else receives data as an
        /// announcement.
        /// </summary>
        public static void BroadcastUnignoredCustomText(UserObject sender, String data, String org)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.vroom == sender.vroom)
                            if (!usr.ignores.Contains(sender.name))
                                if (usr.custom_tags.Contains("cb0t_no_custom_names"))
                                    usr.SendOutboundPacket(ServerOutboundPackets.PublicTextPacket(sender.name, org));
                                else
                                    usr.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket(data));
        }

        public static void BroadcastCustomEmoticon(UserObject sender, byte[] data)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.vroom == sender.vroom)
                            if (usr.custom_client)
                                usr.SendOutboundPacket(data);
        }

        /// <summary>
        /// Link traffic carries only a name, so the room is fixed at vroom 0 and the ignore check
        /// is against link_name.
        /// </summary>
        public static void BroadcastUnignored(String link_name, byte[] data)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.vroom == 0)
                            if (!usr.ignores.Contains(link_name))
                                usr.SendOutboundPacket(data);
        }


        /// <summary>
        /// Not limited to a room: reaches custom clients anywhere whose version does not begin with
        /// "Ares ", except the sender itself.
        /// </summary>
        public static void BroadcastCustomData(UserObject sender, byte[] data)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (!usr.version.StartsWith("Ares "))
                            if (usr.custom_client)
                                if (usr.id != sender.id)
                                    usr.SendOutboundPacket(data);

        }

        public static void ShowWhoSupportsVC(UserObject userobj)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.vroom == userobj.vroom)
                            if (usr.voice_chat || usr.voice_private_chat)
                                userobj.SendOutboundPacket(ServerOutboundPackets.VoiceChatUserSupport(usr));
        }

        /// <summary>
        /// Also spans all vrooms. The ignore test uses voice_chat_ignores, which is separate from
        /// the text ignores list.
        /// </summary>
        public static void BroadcastVoiceClip(UserObject sender, byte[] packet)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.id != sender.id)
                            if (usr.voice_chat)
                                if (!usr.voice_chat_ignores.Contains(sender.name))
                                    usr.SendOutboundPacket(packet);
        }

        /// <summary>
        /// Hosts are included even when admin is false.
        /// </summary>
        public static void BroadcastToAdmins(byte[] data)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.admin || usr.host)
                            usr.SendOutboundPacket(data);
        }

        public static void BroadcastToHosts(byte[] data)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.host)
                            usr.SendOutboundPacket(data);
        }

        public static void BroadcastToHosts(UInt16 vroom, byte[] data)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.host)
                            if (usr.vroom == vroom)
                                usr.SendOutboundPacket(data);
        }

        /// <summary>
        /// Reaches staff outside the given vroom, so spying users see a room they are not in. Each
        /// recipient needs admin or host, the vspy flag, and a level at least the vspy command
        /// level.
        /// </summary>
        public static void BroadcastVspy(UInt16 vroom, String text)
        {
            byte comp_level = CommandLevels.GetLevel(CommandLevels.LevelCodes.vspy);

            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.vroom != vroom)
                            if (usr.admin || usr.host)
                                if (usr.level >= comp_level)
                                    if (usr.vspy)
                                        usr.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket("\x0003" + "14" + "VSpy: " + text));
        }
        /// <summary>
        /// Only users in the sender's room drop the sender's name from their ignores, whereas
        /// RemoveLinkIgnore drops it for everyone logged in.
        /// </summary>
        public static void RemoveIgnore(UserObject sender)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.vroom == sender.vroom)
                           usr.ignores.Remove(sender.name);
        }

        public static void RemoveLinkIgnore(String sender)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                            usr.ignores.Remove(sender);
        }

        /// <summary>
        /// Returns only a logged-in user with that id, null otherwise.
        /// </summary>
        public static UserObject GetUserById(UInt16 id)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.id == id)
                            return usr;

            return null;
        }

        /// <summary>
        /// The name comparison is the exact, case-sensitive equality of ==, and orgName is not
        /// checked here.
        /// </summary>
        public static UserObject GetUserByName(String name)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.name == name)
                            return usr;

            return null;
        }

        public static UserObject GetVroom0UserByName(String name)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.name == name)
                            if (usr.vroom == 0)
                                return usr;

            return null;
        }

        /// <summary>
        /// The first logged-in user in slot order whose name begins with the given text wins. An
        /// empty string matches the first logged-in user.
        /// </summary>
        public static UserObject GetUserByNameStartsWith(String name)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.name.StartsWith(name))
                            return usr;

            return null;
        }

        /// <summary>
        /// Returns the lowest free slot index, or -1 once all 700 slots are in use.
        /// </summary>
        public static Int32 GetNextAvailableSocketId()
        {
            for (int i = 0; i < Users.Length; i++)
                if (!Users[i].IsSet())
                    return i;

            return -1;
        }

        /// <summary>
        /// Disconnects every set slot, including sessions that never finished logging in.
        /// </summary>
        public static void KillAllSessions()
        {
            foreach (UserObject usr in Users)
            {
                if (usr.IsSet())
                {
                    usr.Disconnect();
                }
            }
        }

        /// <summary>
        /// A name counts as taken when it equals another user's current name or orgName. The
        /// sender's own entry is skipped by id, so keeping one's own name is allowed.
        /// </summary>
        public static Boolean NameExists(UserObject sender, String name)
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.id != sender.id)
                        {
                            if (usr.name == name)
                                return true;

                            if (usr.orgName == name)
                                return true;
                        }
            return false;
        }

        /// <summary>
        /// Counts logged-in users sharing the sender's physical IP, including the sender when it is
        /// logged in. For example, two sessions from one address give 2.
        /// </summary>
        public static Int32 ClientCount(UserObject sender)
        {
            int result = 0;

            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (usr.physical_ip.Equals(sender.physical_ip))
                            result++;

            return result;

        }

        /// <summary>
        /// Makes 22 draws (a = 0 to 21) of a slot index from 0 to highest_id and returns the
        /// first logged-in user hit, else userobj. With highest id 10 the draws cover slots 0 to 10.
        /// With highest_id 0 every draw is slot 0.
        /// </summary>
        public static UserObject RandomUser(UserObject userobj)
        {
            // Only logged-in users raise highest_id, so the draw range ends at the largest
            // logged-in id. Unset slots below it can still be drawn and are simply skipped.
            ushort highest_id = 0;

            foreach (UserObject usr in UserPool.Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (highest_id < usr.id)
                            highest_id = usr.id;


            for (int a = 0; a <= 21; a++)
            {
                int id = (int)Math.Floor(UserPool.rnd.NextDouble() * (highest_id + 1));
                if (UserPool.Users[id].IsSet())
                    if (UserPool.Users[id].logged_in)
                        return UserPool.Users[id];
            }

            return userobj;
        }


        /// <summary>
        /// Makes the same 22 draws as the overload above, but returns null instead of a fallback
        /// user when every draw misses.
        /// </summary>
        public static UserObject RandomUser()
        {
            ushort highest_id = 0;

            foreach (UserObject usr in UserPool.Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (highest_id < usr.id)
                            highest_id = usr.id;


            for (int a = 0; a <= 21; a++)
            {
                int id = (int)Math.Floor(UserPool.rnd.NextDouble() * (highest_id + 1));
                if (UserPool.Users[id].IsSet())
                    if (UserPool.Users[id].logged_in)
                        return UserPool.Users[id];
            }

            return null;
        }
        
        /// <summary>
        /// Starts at 1, so the result is one more than the number of logged-in users: 3 logged in
        /// returns 4.
        /// </summary>
        public static UInt16 UserCount()
        {
            UInt16 count = 1;

            foreach (UserObject usr in Users)
            {
                if (usr != null)
                {
                    if (usr.IsSet())
                    {
                        if (usr.logged_in)
                        {
                            count++;
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Counts only logged-in users in vroom 0, the room that link messages reach through
        /// BroadcastUnignored.
        /// </summary>
        public static UInt16 UserCountForLinking()
        {
            UInt16 count = 0;

            foreach (UserObject usr in Users)
            {
                if (usr.IsSet())
                {
                    if (usr.logged_in)
                    {
                        if (usr.vroom == 0)
                        {
                            count++;
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// A user matches when its name or orgName equals the sender's name and it shares the
        /// sender's guid or physical IP. The first such user in slot order is returned.
        /// </summary>
        public static UserObject FindGhost(UserObject sender)
        {
            foreach (UserObject usr in Users)
            {
                if (usr.IsSet())
                {
                    if (usr.logged_in)
                    {
                        if (usr.id != sender.id)
                        {
                            if (usr.name == sender.name || usr.orgName == sender.name)
                            {
                                //same name from the same guid or ip: a double login due to a crash or abuse
                                if (usr.guid.Equals(sender.guid) || usr.physical_ip.Equals(sender.physical_ip))
                                {
                                    return usr;
                                }   
                            }
                        }
                    }
                }

            }

            return null;
        }

        /// <summary>
        /// Users whose IP equals additional_host are left untouched. An existing host has its
        /// physical_ip overwritten with room_external_ip. A non-host already on room_external_ip is
        /// promoted to admin, host and level 5, and the change is announced to its room, to the
        /// user itself and over SCAS.
        /// </summary>
        public static void RecheckPoolForHosts()
        {
            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        if (!usr.physical_ip.Equals(CoreSettings.additional_host))
                        {
                            if (usr.host)
                                usr.physical_ip = CoreSettings.room_external_ip;
                            else
                                if (usr.physical_ip.Equals(CoreSettings.room_external_ip))
                                {
                                    usr.admin = true;
                                    usr.host = true;
                                    usr.level = 5;

                                    Broadcast(usr.vroom, ServerOutboundPackets.UpdatePacket(usr));
                                    usr.SendOutboundPacket(ServerOutboundPackets.OpChangePacket(usr));
                                    SCASPool.Broadcast(SCASOutboundPackets.UpdateUserItem(usr));
                                }
                        }
        }

        /// <summary>
        /// Returns null, never an empty array, when no user qualifies.
        /// </summary>
        public static byte[] GetSuperNodes()
        {
            // A user qualifies when all of these hold: it is logged in; its version is 15
            // characters long, starts with Ares and has a dot at index 10; and it reports a node
            // address other than IPAddress.Any and a nonzero node port.
            List<UInt16> users_with_nodes = new List<UInt16>();

            //Go look for people with nodes, list their id numbers
            for (int i = 0; i < UserPool.Users.Length; i++)
                if (UserPool.Users[i].IsSet())
                    if (UserPool.Users[i].logged_in)
                        if(UserPool.Users[i].version.Length == 15)
                            if (UserPool.Users[i].version.StartsWith("Ares"))
                                if ((UserPool.Users[i].version[10]).ToString() == ".")
                                    if (!UserPool.Users[i].node_ip.Equals(IPAddress.Any))
                                        if (UserPool.Users[i].node_port != 0)
                                            users_with_nodes.Add(UserPool.Users[i].id);

            if (users_with_nodes.Count == 0)
                return null;


            //if over 20 people, lets filter randomly to 20
            if (users_with_nodes.Count > 20)
            {
                // Random entries are removed one at a time until exactly 20 remain, so 25
                // qualifying users lead to 5 removals.
                Random r = new Random((int)Helpers.UnixTime());

                while (users_with_nodes.Count > 20)
                    users_with_nodes.RemoveAt((int)Math.Floor(r.NextDouble() * users_with_nodes.Count));
            }

            //alright, now we got a list of up to 20 people's id numbers
            //we need to go through each person and add their
            //node ip and port

            List<byte> data = new List<byte>();

            // Each entry is the node IP's address bytes followed by BitConverter's bytes for
            // node_port in the machine's byte order. Users is indexed directly by id here.
            foreach (ushort user_id in users_with_nodes)
            {
                data.AddRange(Users[user_id].node_ip.GetAddressBytes());
                data.AddRange(BitConverter.GetBytes(Users[user_id].node_port));
            }

            return data.ToArray();

        }

        /// <summary>
        /// Scans every user's pending pings for the first entry equal to pu, a probe holding the
        /// replying user's name and a zero timestamp. PingUserObject.Equals decides the match.
        /// </summary>
        public static void BroadcastPingReply(UserObject userobj, long reply_time)
        {
            PingUserObject pu = new PingUserObject();

            pu.name = userobj.name;
            pu.timestamp = 0;

            foreach (UserObject usr in Users)
                if (usr.IsSet())
                    if (usr.logged_in)
                        for (int x = 0; x < usr.pings.Count; x++)
                            if (usr.pings[x].Equals(pu))
                            {
                                // The elapsed time is reply_time minus the stored timestamp: a
                                // ping stored at 1200 and answered at 1500 reports 300 ms.
                                long took = reply_time - usr.pings[x].timestamp;

                                usr.pings.RemoveAt(x);

                                usr.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket("\x0003" + "14" + userobj.name + " ping replied in " + took + " ms"));

                                // Returning here answers at most one pending ping per reply, even
                                // if several users pinged the same name.
                                return;
                            }
        }
    }
}
