/*
 * Runs the server side of each user's life in the room: joining, moving between vrooms, renaming,
 * cloak and admin changes, flooding, leaving, and public text and emotes. Join, vroom join and
 * rename follow one pattern. They announce the user to the target vroom, or hide a same-named
 * linked user and send an update instead so the name is not listed twice. They then send the user
 * a user list, avatars, personal messages, fonts and voice clip support. Vroom join and rename
 * call OnPart first, so the old room sees the user leave before the vroom or name is changed. Text
 * and emotes pass through a Before step, which returns the text to send (an empty string stops
 * it), and an After step, which broadcasts, records history, logs and relays to the link.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Linq;
using System.Web;

namespace cb0tServer
{
    public partial class ServerCore
    {
        // when a user joins the chat room
        private void OnJoin(UserObject userobj)
        {
            // Stays null unless linking. A linked user with the joiner's name decides which
            // announce path is taken.
            LinkedUserObject linked_user = null;

            // check if this user already exists, but as a linked user
            if (link_client.IsLinking()) linked_user = link_client.GetUser(userobj.name);

            if (linked_user == null)
            {
                // broadcast default JOIN packet
                UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.JoinPacket(userobj));
            }
            else
            {
                // Hiding the linked copy keeps it out of the linked-user lists sent below, which
                // include only visible entries. OnPart makes it visible again when this user
                // leaves vroom 0.
                linked_user.visible = false;

                // broadcast a join update to avoid duplicate users
                UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.UpdatePacket(userobj)); // fake a join packet
            }

            // Set before the user-list loop so the joiner, whose vroom matches, passes the
            // logged_in test and appears in their own list.
            userobj.logged_in = true;

            // welcome out user properly
            userobj.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket("\x000302" + StringTemplate.GetString(StringId.WelcomeMessage)));
            // From here on, the order of sends is the order the client receives them.
            userobj.SendOutboundPacket(ServerOutboundPackets.AckPacket(userobj));
            userobj.SendOutboundPacket(ServerOutboundPackets.ServerVersionPacket(userobj));

            // Sent only when the can_dc setting is off. The raw bytes are written as they stand
            // rather than built by ServerOutboundPackets.
            if (!CoreSettings.can_dc) userobj.SendOutboundPacket(new byte[] { 0x03, 0x00, 0xFA, 0x00, 0x00, 0xD7 });

            userobj.SendOutboundPacket(ServerOutboundPackets.SupportsVoiceClips());

            // With dtopic on, the topic comes from Helpers.DTopic for this user instead of from
            // Topics.
            if (!Settings.dtopic) userobj.SendOutboundPacket(ServerOutboundPackets.TopicFirstPacket(Topics.GetTopic(userobj)));
            else userobj.SendOutboundPacket(ServerOutboundPackets.TopicFirstPacket(Helpers.DTopic(userobj)));

            // Every UserListItemPacket and LinkUserListItemPacket must fall between this packet
            // and UserListEndPacket below.
            userobj.SendOutboundPacket(ServerOutboundPackets.UserListBotPacket());

            // Hosts are never muzzled, kiddied or lowered on join, whatever the stored lists hold.
            // For everyone else, each flag is set again on every join from Muzzles, Kiddys or
            // Lowers.
            userobj.muzzled = !userobj.host && Muzzles.IsMuzzled(userobj);
            userobj.kiddied = !userobj.host && Kiddys.IsKiddied(userobj);
            userobj.lowered = !userobj.host && Lowers.IsLowered(userobj);

            foreach (UserObject c in UserPool.Users)
            {
                // Only slots that are set, logged in and in the joiner's vroom are listed, and
                // that includes the joiner.
                if (c.IsSet() && c.logged_in && c.vroom == userobj.vroom)
                {
                    // Cloaked users are listed only to hosts.
                    if (c.cloaked && userobj.host == false) continue;

                    userobj.SendOutboundPacket(ServerOutboundPackets.UserListItemPacket(c));
                }
            }

            // linked users
            if (userobj.vroom == 0 && link_client.IsLinking())
            {
                // Linked users are listed only in vroom 0. A null array counts as no linked users.
                LinkedUserObject[] linked_users = link_client.GetLinkedUsers();
                if (linked_users != null)
                {
                    foreach (LinkedUserObject user in linked_users)
                    {
                        if (user.visible) userobj.SendOutboundPacket(ServerOutboundPackets.LinkUserListItemPacket(user));
                    }
                }
            }

            userobj.SendOutboundPacket(ServerOutboundPackets.UserListEndPacket());

            // joined, now send out all other information
            if (userobj.vroom == 0 && link_client.IsLinking()) link_client.SendOutboundPacket(ServerOutboundPackets.JoinPacket(userobj, true));

            if (UrlTag.Enabled) userobj.SendOutboundPacket(ServerOutboundPackets.UrlPacket());

            // Reports the user's level before auto-login; it is sent again below if auto-login
            // makes them admin.
            userobj.SendOutboundPacket(ServerOutboundPackets.OpChangePacket(userobj));

            NameHelpers.SetCustomName(userobj);

            MOTD.ViewMotd(userobj);

            if (Settings.last_seen)
            {
                // The lookup runs before Whowas.AddItem records this join.
                WhowasUserItem last_seen = Whowas.CheckLastSeen(userobj);
                if (last_seen != null)
                {
                    // Plain string Replace fills the UserSeen template: +n becomes the joiner's
                    // name, +o the name in the matching entry, +t its short time and +ip the
                    // joiner's physical IP.
                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket(StringTemplate.GetString(StringId.UserSeen).Replace("+n", userobj.name).Replace("+o", last_seen.name).Replace("+t", last_seen.timestamp.ToShortTimeString()).Replace("+ip", userobj.physical_ip.ToString())));
                }
            }

            Whowas.AddItem(userobj);
            SCASPool.Broadcast(SCASOutboundPackets.JoinedItem(userobj));

            // IsAdmin returns -1 when no auto-login entry matches; any other value is a level.
            // Hosts become admin either way and keep their existing level. Example: a returned 3
            // sets admin true and level 3, and the announce shows 3.
            int level = AutoLogin.IsAdmin(userobj);
            if (level > -1 || userobj.host)
            {
                userobj.admin = true;
                if (!userobj.host) userobj.level = (byte)level;

                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket(StringTemplate.GetString(StringId.LoginUpdate).Replace("+n", userobj.name).Replace("+l", userobj.level.ToString())));
                userobj.SendOutboundPacket(ServerOutboundPackets.OpChangePacket(userobj));

                // Only the admin branch sends LinkUpdatePacket, and only for vroom 0.
                if (link_client.IsLinking() && userobj.vroom == 0) link_client.SendOutboundPacket(ServerOutboundPackets.LinkUpdatePacket(userobj));
            }

            // Carries the user's final admin state to the vroom after any auto-login.
            UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.UpdatePacket(userobj));

            IdleMonitoring.SetUser(userobj);

            IPSend(userobj);

            if (Settings.filter) OnJoinFilterAfter(userobj);
            if (Settings.pmgreet) Settings.ViewPMGreetMsg(userobj);

            // vspy gets a plain-text line with the joiner's IP and shared file count.
            UserPool.BroadcastVspy(userobj.vroom, userobj.name + " [" + userobj.physical_ip + "] sharing " + userobj.files + " files, has joined");

            // update peak users
            ushort count = UserPool.UserCount();
            // PeakUserCount only ever grows. The count is read after this user's logged_in flag
            // was set.
            if (count > Stats.PeakUserCount) Stats.PeakUserCount = count;

            // History is replayed before the greet message.
            ChatHistory.ViewHistory(userobj);
            if (Settings.greet) Settings.ViewGreetMsg(userobj);

            // Cleared on every join, vroom change and rename, so any earlier value is dropped. The
            // offer is sent only when the server allows custom emoticons.
            userobj.supports_custom_emotes = false;
            if (CoreSettings.supports_custom_emoticons) userobj.SendOutboundPacket(ServerOutboundPackets.SupportsCustomEmotes());

            if (CoreSettings.avatars)
            {
                // assign the admin message user message, if it is one
                string admin_message = PMessages.IsAdminMsg(userobj);
                // An admin message, when present, replaces the user's own personal message.
                // Example: admin message "away" for an idle user becomes "[idle] away". A message
                // already starting with "[idle] " is kept as is, so the prefix is never doubled.
                if (admin_message != null)
                {
                    userobj.user_message = admin_message;
                    if (userobj.idle && userobj.user_message.StartsWith("[idle] ") == false) userobj.user_message = "[idle] " + userobj.user_message;

                    UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.PersonalMessagePacket(userobj, userobj.user_message));             
                }

                // The bot's avatar and personal message go out before any user's.
                userobj.SendOutboundPacket(ServerOutboundPackets.AvatarBotPacket());
                userobj.SendOutboundPacket(ServerOutboundPackets.PersonalMessageBotPacket());

                // Includes the joiner, so the client also receives its own avatar and message.
                foreach (UserObject c in UserPool.Users)
                {
                    if (c.IsSet() && c.logged_in && c.vroom == userobj.vroom)
                    {
                        userobj.SendOutboundPacket(ServerOutboundPackets.AvatarPacket(c));
                        userobj.SendOutboundPacket(ServerOutboundPackets.PersonalMessagePacket(c, c.user_message));
                    }
                }

                // Fonts are sent from logged-in users in every vroom, not only the joiner's.
                foreach (UserObject c in UserPool.Users)
                {
                    if (c.IsSet() && c.logged_in && c.font != null)
                    {
                        userobj.SendOutboundPacket(ServerOutboundPackets.Font(c));
                    }
                }

                // linked users
                if (userobj.vroom == 0 && link_client.IsLinking())
                {
                    LinkedUserObject[] linked_users = link_client.GetLinkedUsers();
                    if (linked_users != null)
                    {
                        foreach (LinkedUserObject user in linked_users)
                        {
                            if (user.visible)
                            {
                                userobj.SendOutboundPacket(ServerOutboundPackets.AvatarPacket(user));
                                userobj.SendOutboundPacket(ServerOutboundPackets.PersonalMessagePacket(user));
                            }
                        }
                    }
                }

                // Announces the joiner's avatar to the vroom. The link copy depends only on
                // IsLinking.
                UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.AvatarPacket(userobj));
                if (link_client.IsLinking()) link_client.SendOutboundPacket(ServerOutboundPackets.AvatarPacket(userobj));  
            }

            // send packet if supports voice clips is set on the chat server
            if (CoreSettings.can_vc)
            {
                // Voice clip support is shown after all list and avatar data.
                UserPool.ShowWhoSupportsVC(userobj);
            }
            
            // Sent last. OnTextBefore and OnEmoteBefore are what hold non-host users to the
            // silence.
            if (Settings.silenced) userobj.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket("Chat has been disabled"));        
        }

        // when a user's cloak status changes
        private void OnCloakStatusChanged(UserObject userobj)
        {
            // Non-host users in the same vroom see cloaking as a part and uncloaking as a join.
            // Hosts are skipped because cloaked users are always listed to them. Only logged-in
            // users in userobj's vroom are reached.
            foreach (UserObject c in UserPool.Users)
            {
                if (c.IsSet() && c.logged_in && c.host == false && c.vroom == userobj.vroom) // if a non-host
                {
                    if (userobj.cloaked)
                        c.SendOutboundPacket(ServerOutboundPackets.PartPacket(userobj));
                    else
                        c.SendOutboundPacket(ServerOutboundPackets.JoinPacket(userobj));
                }
            }
        }

        // when a user requests to join a vroom
        private bool OnVroomJoinCheck(UserObject userobj, ushort vroom)
        {
            // Locked vrooms admit only admins and hosts; any other vroom is open. Example: with
            // locked_vrooms holding 5, a normal user asking for 5 gets false, while that user
            // asking for 6, or an admin asking for 5, gets true.
            if (Settings.locked_vrooms.Contains(vroom) && userobj.admin == false && userobj.host == false) return false;
            else return true;
        }

        // when a user joins a vroom
        private void OnVroomJoin(UserObject userobj, ushort vroom)
        {
            // Marks the user as between rooms while OnPart runs. It is set true again once the
            // join to the new vroom has been broadcast.
            userobj.logged_in = false;

            // execute the function that was scripted whenever a user is removed from the user pool
            OnPart(userobj);

            // The vroom changes only after OnPart, so the part packets reach the old vroom and
            // OnPart's linked-user check sees the old vroom number.
            userobj.vroom = vroom;

            LinkedUserObject linked_user = null;

            // check if this user already exists, but as a linked user
            if (link_client.IsLinking()) linked_user = link_client.GetUser(userobj.name);

            // Unlike OnJoin, the linked-user path also needs the target vroom to be 0, the only
            // vroom where linked users are listed. On the other path, a cloaked user's join
            // reaches hosts only.
            if (userobj.vroom == 0 && linked_user != null)
            {
                linked_user.visible = false;

                // broadcast a join update to avoid duplicate users
                UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.UpdatePacket(userobj)); // fake a join packet
            }
            else
            {
                // broadcast default JOIN packet
                if (userobj.cloaked) UserPool.BroadcastToHosts(userobj.vroom, ServerOutboundPackets.JoinPacket(userobj));
                else UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.JoinPacket(userobj));
            }

            // Restored before the user-list loop so the user appears in their own list.
            userobj.logged_in = true;

            userobj.SendOutboundPacket(ServerOutboundPackets.AckPacket(userobj));

            userobj.supports_custom_emotes = false;
            if (CoreSettings.supports_custom_emoticons) userobj.SendOutboundPacket(ServerOutboundPackets.SupportsCustomEmotes());

            // The topic comes from Topics here even when dtopic is on.
            userobj.SendOutboundPacket(ServerOutboundPackets.TopicFirstPacket(Topics.GetTopic(userobj)));

            userobj.SendOutboundPacket(ServerOutboundPackets.UserListBotPacket());

            foreach (UserObject c in UserPool.Users)
            {
                if (c.IsSet() && c.logged_in && c.vroom == userobj.vroom)
                {
                    if (c.cloaked && userobj.host == false) continue;

                    userobj.SendOutboundPacket(ServerOutboundPackets.UserListItemPacket(c));
                }
            }

            // linked users
            if (userobj.vroom == 0 && link_client.IsLinking())
            {
                LinkedUserObject[] linked_users = link_client.GetLinkedUsers();
                if (linked_users != null)
                {
                    foreach (LinkedUserObject user in linked_users)
                    {
                        if (user.visible) userobj.SendOutboundPacket(ServerOutboundPackets.LinkUserListItemPacket(user));
                    }
                }
            }

            userobj.SendOutboundPacket(ServerOutboundPackets.UserListEndPacket());

            userobj.SendOutboundPacket(ServerOutboundPackets.OpChangePacket(userobj));
            // SCAS gets UpdateUserItem here, whereas OnJoin sends JoinedItem.
            SCASPool.Broadcast(SCASOutboundPackets.UpdateUserItem(userobj));

            // The link gets LinkChangedJoinPacket only when the new vroom is 0.
            if (userobj.vroom == 0 && link_client.IsLinking()) link_client.SendOutboundPacket(ServerOutboundPackets.LinkChangedJoinPacket(userobj));

            if (CoreSettings.avatars)
            {
                // assign the admin message user message, if it is one
                string admin_message = PMessages.IsAdminMsg(userobj);
                if (admin_message != null)
                {
                    userobj.user_message = admin_message;
                    if (userobj.idle && userobj.user_message.StartsWith("[idle] ") == false) userobj.user_message = "[idle] " + userobj.user_message;

                    UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.PersonalMessagePacket(userobj, userobj.user_message));             
                }

                userobj.SendOutboundPacket(ServerOutboundPackets.AvatarBotPacket());
                userobj.SendOutboundPacket(ServerOutboundPackets.PersonalMessageBotPacket());

                foreach (UserObject c in UserPool.Users)
                {
                    if (c.IsSet() && c.logged_in && c.vroom == userobj.vroom)
                    {
                        userobj.SendOutboundPacket(ServerOutboundPackets.AvatarPacket(c));
                        // A personal message is forwarded to the mover only when it is non-empty.
                        if (string.IsNullOrEmpty(c.user_message) == false) userobj.SendOutboundPacket(ServerOutboundPackets.PersonalMessagePacket(c, c.user_message));

                        // do not add ourself in again to this vroom
                        if (userobj.id != c.id)
                        {
                            // Each other member of the vroom gets the newcomer's avatar and
                            // message. The id check stops the mover receiving their own a second
                            // time, since the lines above already sent them.
                            c.SendOutboundPacket(ServerOutboundPackets.AvatarPacket(userobj));
                            c.SendOutboundPacket(ServerOutboundPackets.PersonalMessagePacket(userobj, userobj.user_message));
                        }
                    }
                }

                // This loop sits inside the avatars block, so fonts are skipped when avatars are
                // off. OnNameChanging sends fonts outside that block.
                foreach (UserObject c in UserPool.Users)
                {
                    if (c.IsSet() && c.logged_in && c.font != null)
                    {
                        userobj.SendOutboundPacket(ServerOutboundPackets.Font(c));
                    }
                }

                // linked users
                if (userobj.vroom == 0 && link_client.IsLinking())
                {
                    LinkedUserObject[] linked_users = link_client.GetLinkedUsers();
                    if (linked_users != null)
                    {
                        foreach (LinkedUserObject user in linked_users)
                        {
                            if (user.visible)
                            {
                                userobj.SendOutboundPacket(ServerOutboundPackets.AvatarPacket(user));
                                userobj.SendOutboundPacket(ServerOutboundPackets.PersonalMessagePacket(user));
                            }
                        }
                    }

                    // The user's own avatar and message go to the link only for vroom 0.
                    link_client.SendOutboundPacket(ServerOutboundPackets.AvatarPacket(userobj));
                    link_client.SendOutboundPacket(ServerOutboundPackets.PersonalMessagePacket(userobj, userobj.user_message));
                }
            }

            // send packet if supports voice clips is set on the chat server
            if (CoreSettings.can_vc)
            {
                UserPool.ShowWhoSupportsVC(userobj);
            }
        }

        // when a user's name is being changed, we must not assign it as such just yet...
        private bool OnNameChanging(UserObject userobj, string proposed)
        {
            // FormatChangingName may rewrite the name, or return null to refuse it. Both refusals
            // here return false before any state is touched, so a refused rename leaves the user
            // unchanged.
            proposed = NameHelpers.FormatChangingName(proposed);
            if (proposed == null)
            {
                return false;
            }

            // do not allow this new name if a client with this name already exists
            if (UserPool.NameExists(userobj, proposed))
            {
                return false;
            }

            // The same leave-and-rejoin sequence as OnVroomJoin, but the vroom stays and the name
            // changes. OnPart announces the old name leaving, then the name is replaced so every
            // later packet carries the new one.
            userobj.logged_in = false;

            // execute the function that was scripted whenever a user is removed from the user pool
            OnPart(userobj);
            userobj.name = proposed;

            LinkedUserObject linked_user = null;

            // check if this user already exists, but as a linked user
            if (link_client.IsLinking()) linked_user = link_client.GetUser(userobj.name);

            // The linked-user lookup uses the new name. A linked user already holding that name in
            // vroom 0 is hidden, and the rename appears there as an update.
            if (userobj.vroom == 0 && linked_user != null)
            {
                linked_user.visible = false;

                // broadcast a join update to avoid duplicate users
                UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.UpdatePacket(userobj)); // fake a join packet
            }
            else
            {
                // broadcast default JOIN packet
                if (userobj.cloaked) UserPool.BroadcastToHosts(userobj.vroom, ServerOutboundPackets.JoinPacket(userobj));
                else UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.JoinPacket(userobj));
            }

            userobj.logged_in = true;

            userobj.SendOutboundPacket(ServerOutboundPackets.AckPacket(userobj));

            userobj.supports_custom_emotes = false;
            if (CoreSettings.supports_custom_emoticons) userobj.SendOutboundPacket(ServerOutboundPackets.SupportsCustomEmotes());

            userobj.SendOutboundPacket(ServerOutboundPackets.TopicFirstPacket(Topics.GetTopic(userobj)));

            userobj.SendOutboundPacket(ServerOutboundPackets.UserListBotPacket());

            foreach (UserObject c in UserPool.Users)
            {
                if (c.IsSet() && c.logged_in && c.vroom == userobj.vroom)
                {
                    if (c.cloaked && userobj.host == false) continue;

                    userobj.SendOutboundPacket(ServerOutboundPackets.UserListItemPacket(c));
                }
            }

            // linked users
            if (userobj.vroom == 0 && link_client.IsLinking())
            {
                LinkedUserObject[] linked_users = link_client.GetLinkedUsers();
                if (linked_users != null)
                {
                    foreach (LinkedUserObject user in linked_users)
                    {
                        if (user.visible) userobj.SendOutboundPacket(ServerOutboundPackets.LinkUserListItemPacket(user));
                    }
                }
            }

            userobj.SendOutboundPacket(ServerOutboundPackets.UserListEndPacket());

            userobj.SendOutboundPacket(ServerOutboundPackets.OpChangePacket(userobj));
            SCASPool.Broadcast(SCASOutboundPackets.UpdateUserItem(userobj));

            if (userobj.vroom == 0 && link_client.IsLinking()) link_client.SendOutboundPacket(ServerOutboundPackets.LinkChangedJoinPacket(userobj));

            if (CoreSettings.avatars)
            {
                // assign the admin message user message, if it is one
                string admin_message = PMessages.IsAdminMsg(userobj);
                if (admin_message != null)
                {
                    userobj.user_message = admin_message;
                    if (userobj.idle && userobj.user_message.StartsWith("[idle] ") == false) userobj.user_message = "[idle] " + userobj.user_message;

                    UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.PersonalMessagePacket(userobj, userobj.user_message));             
                }

                userobj.SendOutboundPacket(ServerOutboundPackets.AvatarBotPacket());
                userobj.SendOutboundPacket(ServerOutboundPackets.PersonalMessageBotPacket());

                foreach (UserObject c in UserPool.Users)
                {
                    if (c.IsSet() && c.logged_in && c.vroom == userobj.vroom)
                    {
                        userobj.SendOutboundPacket(ServerOutboundPackets.AvatarPacket(c));
                        // Unlike OnVroomJoin, personal messages are sent here even when empty.
                        userobj.SendOutboundPacket(ServerOutboundPackets.PersonalMessagePacket(c, c.user_message));

                        // do not add ourself in again to this vroom
                        if (userobj.id != c.id)
                        {
                            c.SendOutboundPacket(ServerOutboundPackets.AvatarPacket(userobj));
                            c.SendOutboundPacket(ServerOutboundPackets.PersonalMessagePacket(userobj, userobj.user_message));
                        }
                    }
                }

                // linked users
                if (userobj.vroom == 0 && link_client.IsLinking())
                {
                    LinkedUserObject[] linked_users = link_client.GetLinkedUsers();
                    if (linked_users != null)
                    {
                        foreach (LinkedUserObject user in linked_users)
                        {
                            if (user.visible)
                            {
                                userobj.SendOutboundPacket(ServerOutboundPackets.AvatarPacket(user));
                                userobj.SendOutboundPacket(ServerOutboundPackets.PersonalMessagePacket(user));
                            }
                        }
                    }

                    link_client.SendOutboundPacket(ServerOutboundPackets.AvatarPacket(userobj));
                    link_client.SendOutboundPacket(ServerOutboundPackets.PersonalMessagePacket(userobj, userobj.user_message));
                }
            }

            // send fonts as the last item after changing names, fonts have been dealt with before during other callbacks...
            foreach (UserObject c in UserPool.Users)
            {
                // Runs whether or not avatars are enabled, and covers logged-in users in every
                // vroom.
                if (c.IsSet() && c.logged_in && c.font != null)
                {
                    userobj.SendOutboundPacket(ServerOutboundPackets.Font(c));
                }
            }

            // send packet if supports voice clips is set on the chat server
            if (CoreSettings.can_vc)
            {
                UserPool.ShowWhoSupportsVC(userobj);
            }

            // userobj.name already holds the accepted name when true is returned.
            return true;
        }

        // when a user's admin status changes
        private void OnAdminStatusChanged(UserObject userobj)
        {
            // A cloaked user's status change is shown to hosts only, matching how cloaked users
            // are listed.
            if (userobj.cloaked)
                UserPool.BroadcastToHosts(userobj.vroom, ServerOutboundPackets.UpdatePacket(userobj));
            else
                UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.UpdatePacket(userobj));

            userobj.SendOutboundPacket(ServerOutboundPackets.OpChangePacket(userobj));
            SCASPool.Broadcast(SCASOutboundPackets.UpdateUserItem(userobj));

            // Link peers are updated only for vroom 0.
            if (link_client.IsLinking() && userobj.vroom == 0) link_client.SendOutboundPacket(ServerOutboundPackets.LinkUpdatePacket(userobj));
        }

        // when a user triggers the flood detection function
        private void OnFlood(UserObject userobj, string message)
        {
            // Admins see the flooded text in the announce before the user is disconnected.
            UserPool.BroadcastToAdmins(ServerOutboundPackets.AnnoucePacket("\x000314" + userobj.name + " flooded out [" + message + "]"));
            userobj.Disconnect();
        }

        // when a user parts the chat room
        private void OnPart(UserObject userobj)
        {
            // +connect4
            if (userobj.connect4)
            {
                // The Connect4 cleanup runs only when IsSet reports false for the leaver. Vroom
                // changes and renames also call OnPart, but skip this while the user is still set.
                if (userobj.IsSet() == false)
                {
                    // Finds the first session in which the user is either player.
                    Connect4 c4_session = c4_sessions.Find(x => (x.player1.id == userobj.id || x.player2.id == userobj.id));
                    if (c4_session != null)
                    {
                        UserPool.Broadcast(c4_session.vroom, ServerOutboundPackets.AnnoucePacket("\x000314--- " + userobj.name + " has left the room"));
                        userobj.connect4 = false;

                        // The opponent is the session's other player. Example: if player1.id is 7
                        // and the leaver's id is 7, the lookup uses player2.id.
                        UserObject kicked_user = UserPool.GetUserById(c4_session.player1.id == userobj.id ? c4_session.player2.id : c4_session.player1.id);
                        // RemoveAll drops every session involving the leaver, not only the one
                        // found.
                        c4_sessions.RemoveAll(x => (x.player1.id == userobj.id || x.player2.id == userobj.id));

                        if (kicked_user != null)
                        {
                            // The flag is cleared before OnVroomJoin, so the OnPart that call runs
                            // for the opponent skips the Connect4 block. The opponent is moved
                            // back only when not already in vroom 0.
                            kicked_user.connect4 = false;
                            if (kicked_user.vroom != 0) OnVroomJoin(kicked_user, 0);
                        }
                    }
                }
            }
            // -connect4


            UserPool.RemoveIgnore(userobj);

            LinkedUserObject linked_user = null;

            // check if this user already exists, but as a linked user
            if (link_client.IsLinking()) linked_user = link_client.GetUser(userobj.name);

            // A linked user sharing this name in vroom 0 was hidden when this user arrived. Making
            // it visible and sending its update keeps the name listed in vroom 0 as the linked
            // user, instead of sending a part.
            if (userobj.vroom == 0 && linked_user != null)
            {
                linked_user.visible = true;

                // broadcast a join update to avoid duplicate users
                UserPool.Broadcast(0, ServerOutboundPackets.UpdatePacket(linked_user)); // fake a join packet
            }
            else
            {
                // broadcast a part update to avoid duplicate users being updated
                if (userobj.cloaked) UserPool.BroadcastToHosts(userobj.vroom, ServerOutboundPackets.PartPacket(userobj)); // fake a part packet
                else UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.PartPacket(userobj)); // part packet that only effects current users
            }

            UserPool.BroadcastVspy(userobj.vroom, userobj.name + " has parted");
            SCASPool.Broadcast(SCASOutboundPackets.PartedItem(userobj));

            // update any linked nodes
            if (userobj.vroom == 0 && (link_client.IsLinking())) link_client.SendOutboundPacket(ServerOutboundPackets.PartPacket(userobj));
        }

        // before public text is sent
        private string OnTextBefore(UserObject userobj, string text)
        {
            // Each check below that returns an empty string stops the text. The returned string is
            // what gets sent. Ordinary users lose colours when the colors setting is off; admins
            // and hosts keep them.
            if (text.Length > 0)
            {
                if (!userobj.host && !userobj.admin && !Settings.colors)
                {
                    text = Helpers.StripColors(text);
                }
            }

            // Text that was empty, or became empty after stripping, is dropped before SCAS, the
            // quiz or anything else sees it.
            if (text.Length == 0) return "";

            // In stealth mode, an admin or host command starting with '#' is dropped before it
            // reaches SCAS, the quiz or vspy.
            if (Settings.stealth)
            {
                if (userobj.admin || userobj.host)
                {
                    if (text.StartsWith("#"))
                    {
                        // no command echo when in stealth mode
                        return "";
                    }
                }
            }

            // prevent clientless logins from appearing in vspy
            if (text.StartsWith("#login") || text.StartsWith("#logout")) return "";

            // While chat is silenced, non-host text is diverted: hosts get it as an announce, SCAS
            // gets it as muzzle text, and the sender is told chat is disabled.
            if (Settings.silenced && !userobj.host)
            {
                UserPool.BroadcastToHosts(ServerOutboundPackets.AnnoucePacket("\x000314" + userobj.name + "> " + text));
                SCASPool.Broadcast(SCASOutboundPackets.MuzzleText(userobj, text));
                userobj.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket("Chat is disabled"));
                return "";
            }

            // Muzzled text is diverted the same way and tagged [muzzled]. Hosts are never muzzled
            // on join.
            if (userobj.muzzled)
            {
                UserPool.BroadcastToHosts(ServerOutboundPackets.AnnoucePacket("\x000314[muzzled] " + userobj.name + "> " + text));
                SCASPool.Broadcast(SCASOutboundPackets.MuzzleText(userobj, text));
                userobj.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket("You are muzzled"));
                return "";
            }

            // Only text that passes the silence and muzzle checks reaches SCAS, the quiz and
            // Connect4. All three see it before word filtering, painting or translation.
            SCASPool.Broadcast(SCASOutboundPackets.PublicText(userobj, text));

            QuizOnText(userobj, text);

            if (userobj.connect4)
            {
                // Text goes to the user's Connect4 session; an index of -1 means the user has
                // none.
                int index = c4_sessions.FindIndex(x => (x.player1.id == userobj.id || x.player2.id == userobj.id));
                if (index > -1) c4_sessions[index].OnText(userobj, text);
            }

            if (Settings.stealth)
            {
                if (userobj.admin || userobj.host)
                {
                    if (text.StartsWith("#"))
                    {
                        // no commands broadcast when in stealth mode
                        return "";
                    }
                }
            }

            // Text starting with any entry in hidden_words is dropped. With the general setting on
            // this applies to everyone, otherwise only to admins and hosts.
            if (Settings.general || userobj.admin || userobj.host)
            {
                foreach (string filtered_word in hidden_words)
                {
                    if (text.StartsWith(filtered_word))
                    {
                        return "";
                    }
                }
            }

            // text input beginning with a magic '#' sign
            if (userobj.host)
            {
                // #host and #cloak from a host are never broadcast.
                if (text.StartsWith("#host") || text.StartsWith("#cloak"))
                {
                    return "";
                }
            }

            // filter_added is a one-shot bypass shared with OnEmoteBefore. When set, the next text
            // or emote skips OnWordFilterBefore and the flag is cleared. Otherwise the filter runs
            // only if enabled.
            if (!filter_added)
            {
                if (Settings.filter)
                {
                    text = OnWordFilterBefore(userobj, text);
                }
            }
            else
            {
                filter_added = false;
            }

            // The word filter can leave the text empty.
            if (text.Length == 0) return "";

            // painted_text is added after filtering, so the filter sees only the user's own words.
            if (userobj.painted) text = userobj.painted_text + text;

            // translate the output text before sending
            if (userobj.translate && !text.StartsWith("#"))
            {
                // Non-command text is handed to translator.Query and the original is dropped. Text
                // starting with '#' skips translation.
                translator.Query(userobj, text);

                return "";
            }

            if (userobj.lowered) text = text.ToLower();

            // Lowering ran before this check, so the line that trips it goes out unchanged and
            // only later lines are lowered. Example: an ordinary user sends an all-caps line with
            // caps on. IsCAPSFlooding returns true, the vroom is warned, lowered becomes true and
            // Lowers stores it, but this line keeps its capitals.
            if (Settings.caps && !userobj.admin && !userobj.host && !userobj.lowered)
            {
                if (Helpers.IsCAPSFlooding(text))
                {
                    UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.AnnoucePacket(StringTemplate.GetString(StringId.FixYourCaps).Replace("+n", userobj.name)));
                    userobj.lowered = true;
                    Lowers.AddLower(userobj);
                }
            }

            // Unicode conversion runs after lowering and before the vspy copy.
            if (userobj.unicode) text = Helpers.UnicodeText(text);

            // idle check
            if (userobj.idle)
            {
                // Any public text ends idleness. When RemIdleUser returns null, nothing is
                // announced.
                string idleMessage = IdleMonitoring.RemIdleUser(userobj);
                if (idleMessage != null)
                {
                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket(idleMessage));
                    if (link_client.IsLinking()) link_client.SendOutboundPacket(ServerOutboundPackets.LinkAnnouncePacket(idleMessage));
                }
            }

            // vspy sees the text after all rewrites, tagged with its vroom number.
            if (text.Length > 0) UserPool.BroadcastVspy(userobj.vroom, "[" + userobj.vroom + "] " + userobj.name + "> " + text);

            // handle custom name
            if (userobj.customname && !userobj.kiddied && Settings.customname)
            {
                // Custom-name users skip the normal path, and users with kiddied set or the
                // customname setting off fall through to it. The text goes to users not ignoring
                // the sender, prefixed with customname_text. It enters history only in vroom 0, is
                // logged unless it starts with #whisper, and is relayed to the link. Returning
                // empty stops OnTextAfter from sending it again under the plain name.
                UserPool.BroadcastUnignoredCustomText(userobj, userobj.customname_text + text, text);
                if (userobj.vroom == 0) ChatHistory.AddLine(userobj.customname_text + text);
                if (CoreSettings.chat_logging && !text.StartsWith("#whisper")) OtherLogs.WriteChatLog("vroom " + userobj.vroom + ": " + userobj.name + "> " + text);
                if (userobj.vroom == 0 && link_client.IsLinking()) link_client.SendOutboundPacket(ServerOutboundPackets.LinkAnnouncePacket(userobj.customname_text + text));

                if (userobj.echo)
                {
                    UserPool.BroadcastUnignoredCustomText(userobj, userobj.customname_text + userobj.echo_text, text);
                    if (userobj.vroom == 0 && link_client.IsLinking()) link_client.SendOutboundPacket(ServerOutboundPackets.LinkAnnouncePacket(userobj.customname_text + userobj.echo_text));
                }

                // do not allow a custom name to send commands to the server
                return "";
            }

            // Kiddied text loses its colours and is wrapped in a fixed prefix and a trailing
            // "(A)". Example: "hi" becomes that prefix, then "hi(A)".
            if (userobj.kiddied)
            {
                text = Helpers.StripColors(text);
                text = "\x000313" + text + "(A)";
            }

            return text;
        }

        // after public text was sent
        private void OnTextAfter(UserObject userobj, string text)
        {
            // Sent only to users not ignoring the sender.
            UserPool.BroadcastUnignored(userobj, ServerOutboundPackets.PublicTextPacket(userobj.name, text));

            if (userobj.vroom == 0)
            {
                // Only vroom 0 lines enter the chat history.
                ChatHistory.AddLine("\x000301" + userobj.name + "> \x000312" + text);
            }

            if (CoreSettings.chat_logging) OtherLogs.WriteChatLog("vroom " + userobj.vroom + ": " + userobj.name + "> " + text);

            if (userobj.vroom == 0 && link_client.IsLinking()) link_client.SendOutboundPacket(ServerOutboundPackets.PublicTextPacket(userobj.name, text));

            // OnWordFilterAfter sees the final text after it has been broadcast.
            if (Settings.filter) OnWordFilterAfter(userobj, text);

            // With echo on, echo_text follows every message as a second line under the user's
            // name. It goes to the vroom without the ignore check.
            if (userobj.echo)
            {
                UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.PublicTextPacket(userobj.name, userobj.echo_text));
                if (userobj.vroom == 0 && link_client.IsLinking()) link_client.SendOutboundPacket(ServerOutboundPackets.PublicTextPacket(userobj.name, userobj.echo_text));
            }
        }

        // before emote text was sent
        private string OnEmoteBefore(UserObject userobj, string text)
        {
            // Emotes from users with translate on are always dropped.
            if (userobj.translate) return "";

            // While chat is silenced, non-host emotes are diverted to hosts and SCAS, as
            // OnTextBefore does for text.
            if (Settings.silenced && !userobj.host)
            {
                UserPool.BroadcastToHosts(ServerOutboundPackets.AnnoucePacket("\x000314* " + userobj.name + " " + text));
                SCASPool.Broadcast(SCASOutboundPackets.MuzzleText(userobj, text));
                userobj.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket("Chat is disabled"));
                return "";
            }

            // Muzzled emotes are diverted the same way and tagged [muzzled].
            if (userobj.muzzled)
            {
                UserPool.BroadcastToHosts(ServerOutboundPackets.AnnoucePacket("\x000314[muzzled] * " + userobj.name + " " + text));
                SCASPool.Broadcast(SCASOutboundPackets.MuzzleText(userobj, text));
                userobj.SendOutboundPacket(ServerOutboundPackets.AnnoucePacket("You are muzzled"));
                return "";
            }

            // SCAS sees the emote before word filtering.
            SCASPool.Broadcast(SCASOutboundPackets.EmoteText(userobj, text));

            // The same one-shot filter bypass as in OnTextBefore.
            if (!filter_added)
            {
                if (Settings.filter)
                {
                    text = OnWordFilterBefore(userobj, text);
                }
            }
            else
            {
                filter_added = false;
            }

            // for \idles
            if (text.StartsWith("idles") && !userobj.idle && Settings.idle) // start tracking idleness
            {
                // An emote starting with "idles" marks the user idle, but only when idle tracking
                // is on and they are not idle already. Example: an emote "idles for a bit" starts
                // tracking, and the returned message is announced.
                string idleMessage = IdleMonitoring.AddIdleUser(userobj);
                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket(idleMessage));
                if (link_client.IsLinking()) link_client.SendOutboundPacket(ServerOutboundPackets.LinkAnnouncePacket(idleMessage));
            }
            else if (userobj.idle)
            {
                // Any other emote from an idle user, including another "idles", ends idleness. A
                // null message means nothing is announced.
                string idleMessage = IdleMonitoring.RemIdleUser(userobj);
                if (idleMessage != null)
                {
                    UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket(idleMessage));
                    if (link_client.IsLinking()) link_client.SendOutboundPacket(ServerOutboundPackets.LinkAnnouncePacket(idleMessage));
                }
            }

            if (userobj.lowered) text = text.ToLower();

            if (Settings.caps && !userobj.admin && !userobj.host && !userobj.lowered)
            {
                // Same CAPS rule as for text: the triggering emote keeps its capitals, and only
                // later ones are lowered.
                if (Helpers.IsCAPSFlooding(text))
                {
                    UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.AnnoucePacket(StringTemplate.GetString(StringId.FixYourCaps).Replace("+n", userobj.name)));
                    userobj.lowered = true;
                    Lowers.AddLower(userobj);
                }
            }

            // Unicode conversion runs after lowering and before the vspy copy.
            if (userobj.unicode) text = Helpers.UnicodeText(text);

            // vspy gets the emote in "* name text" form with its vroom number.
            if (text.Length > 0) UserPool.BroadcastVspy(userobj.vroom, "[" + userobj.vroom + "] * " + userobj.name + " " + text);

            return text;
        }

        // after emote text was sent
        private void OnEmoteAfter(UserObject userobj, string text)
        {
            // Emotes fan out like public text: to users not ignoring the sender, to history for
            // vroom 0, to the chat log and, for vroom 0, to the link.
            UserPool.BroadcastUnignored(userobj, ServerOutboundPackets.EmoteTextPacket(userobj.name, text));
            if (userobj.vroom == 0) ChatHistory.AddLine("\x000306* " + userobj.name + " " + text);
            if (CoreSettings.chat_logging) OtherLogs.WriteChatLog("vroom " + userobj.vroom + ": * " + userobj.name + " " + text);

            if (userobj.vroom == 0 && link_client.IsLinking()) link_client.SendOutboundPacket(ServerOutboundPackets.EmoteTextPacket(userobj.name, text));

            // OnWordFilterAfter sees the emote after it has been broadcast.
            if (Settings.filter) OnWordFilterAfter(userobj, text);

            // With echo on, echo_text follows as a second emote, sent to the vroom without the
            // ignore check.
            if (userobj.echo)
            {
                UserPool.Broadcast(userobj.vroom, ServerOutboundPackets.EmoteTextPacket(userobj.name, userobj.echo_text));
                if (userobj.vroom == 0 && link_client.IsLinking()) link_client.SendOutboundPacket(ServerOutboundPackets.EmoteTextPacket(userobj.name, userobj.echo_text));
            }
        }
    }
}
