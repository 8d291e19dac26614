/*
 * Admits a remote console and brings it up to date. The join check lets in only a console whose
 * version equals CoreSettings.scas_version, and the join handler marks it logged in, acknowledges
 * it and sends the room's state.
 */
using Ares.PacketHandlers;

namespace cb0tServer
{
    public partial class ServerCore
    {
        // the console speaks the version this server speaks, or is refused
        private bool OnSCASJoinCheck(SCASObject scas)
        {
            return scas.scas_version == CoreSettings.scas_version;
        }

        private void OnSCASJoin(SCASObject scas)
        {
            scas.logged_in = true;
            scas.SendOutboundPacket(SCASOutboundPackets.LoginAck());

            foreach (UserObject userobj in UserPool.Users)
                if (userobj.IsSet() && userobj.logged_in)
                    scas.SendOutboundPacket(SCASOutboundPackets.UserListItem(userobj));

            // The end marker follows only the local logged-in users. Visible linked users are sent
            // after the topic and url, and only while linking.
            scas.SendOutboundPacket(SCASOutboundPackets.UserListEnd());
            scas.SendOutboundPacket(SCASOutboundPackets.MainTopic());
            scas.SendOutboundPacket(SCASOutboundPackets.MainUrl());

            if (link_client.IsLinking())
            {
                LinkedUserObject[] linked_users = link_client.GetLinkedUsers();

                if (linked_users != null)
                    foreach (LinkedUserObject user in linked_users)
                        if (user.visible)
                            scas.SendOutboundPacket(SCASOutboundPackets.LinkUserListItem(user));
            }
        }
    }
}
