/*
 * Builds the command help text for one user and dispatches packets that arrive on a SCAS
 * connection. OnHelp fills a list of lines section by section (global, general, admin, host,
 * footer) and sends it at the end. The admin and host flags and Settings.general choose which
 * sections appear, and admin entries are also compared against CommandLevels. The lines go out
 * either as announcements or as private messages from the room bot. ProcessReceivedSCASPacket
 * turns away every packet until the SCASObject is logged in, runs the join handshake on id 1, and
 * for other ids reads fields from the AresDataPacket in order. It forwards them as topic, URL,
 * announce, text or PM packets to one user, a vroom, admins, hosts or everyone, and for some
 * announce ids also to the room link.
 */
using System;
using System.Collections.Generic;
using Ares;
using Ares.PacketHandlers;

using cb0tProtocol;

namespace cb0tServer
{
        public partial class ServerCore
        {
                /// <summary>
                /// Builds the help for one user and sends it back to that same user. When in_main
                /// is true each line goes out as an announcement; when it is false each line is a
                /// PM from CoreSettings.room_bot. The whole list is filled before anything is sent,
                /// so the order of the Add calls below is exactly the order the user reads.
                /// </summary>
                private void OnHelp( UserObject userobj, bool in_main )
                {
                        List<string> lines = new List<string>();

                        // The border line opens the list here and closes it in the footer, so the
                        // output is framed the same way for every user.
                        lines.Add( "\u000314" + "-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-" );
                        lines.Add( "\u000314" );

                        lines.Add( "\u000314" + "\u0007" + "global commands" );
                        lines.Add( "\u000314" );

                        // The global section has no checks apart from #logout, so every user who
                        // asks for help sees these entries.
                        lines.Add( "\u000314" + "#login <password>  ->  become an admin" );
                        // #logout is hidden only from hosts. Admins and regular users both see it,
                        // and no level is consulted.
                        if ( !userobj.host ) lines.Add( "\u000314" + "#logout  ->  become a regular user" );

                        lines.Add( "\u000314" + "#info  ->  list user information" );
                        lines.Add( "\u000314" + "#pminfo  ->  list user information in your pm" );
			lines.Add( "\u000314" + "#linkhash  ->  print linked room's hashlink" );
			// The global block is fixed at 12 entries for a non-host (border, two spacers, heading
			// and eight commands) and 11 for a host. The worked example in the sending loop
			// depends on this count.
			lines.Add( "\u000314" + "#id  ->  print your user id" );

                        lines.Add( "\u000314" + "#help  ->  view this help on screen" );
                        lines.Add( "\u000314" + "#pmhelp  ->  view this help in pm" );
			// Regular users see the general section only while Settings.general is on. Admins and
			// hosts see it whatever the setting, because either flag alone satisfies the
			// condition.
			if ( Settings.general || userobj.admin || userobj.host )
			{
        			lines.Add( "\u000314" );

                                lines.Add( "\u000314" + "\u0007" + "general commands" );
                                lines.Add( "\u000314" );

				// Both branches list "#vroom <number>", so that line appears in both places and
				// must be changed in both. Only admins and hosts also get the lock and unlock
				// forms.
				if ( !userobj.admin && !userobj.host )
				{
					lines.Add( "\u000314" + "#vroom <number>  ->  change current vroom" );
				}
				else
				{
					lines.Add( "\u000314" + "#vroom <number>  ->  change current vroom" );
					// No level check applies to lock and unlock here; the admin or host flag alone
					// decides whether they are listed.
					lines.Add( "\u000314" + "#vroom lock  ->  make current vroom only accessable to admins" );
					lines.Add( "\u000314" + "#vroom unlock  ->  make current vroom accessable to everyone" );
				}

				// Everything from here to the end of the general block is unconditional once the
				// section itself is shown.
				lines.Add( "\u000314" + "#ping <user_id>  ->  check latency of a user" );

                                lines.Add( "\u000314" + "#quote  ->  display a random quote" );
                                lines.Add( "\u000314" + "#viewmotd  ->  view the message of the day" );

                                lines.Add( "\u000314" + "#whisper <user_id> <text>  ->  send secret message to a user" );

                                lines.Add( "\u000314" + "#google <query>  ->  print google link" );

                                lines.Add( "\u000314" + "#customname <user_id> <custom_name>  ->  add a custom name to a user" );
                                lines.Add( "\u000314" + "#uncustomname <user_id>  ->  remove a custom name from a user" );

                                lines.Add( "\u000314" + "#locate  ->  find users not in vrooms" );
                                lines.Add( "\u000314" + "#pmblock <on | off>  ->  block people from sending private messages to you" );

                                lines.Add( "\u000314" + "#c4 <opponent_id>  ->  start a connect 4 game session with someone" );
                                lines.Add( "\u000314" + "#c4 stop  ->  abandon a connect 4 game session" );
			}

                        // The admin section appears for admins and for hosts. Each entry is gated
                        // on its own by comparing userobj.level with CommandLevels.GetLevel for
                        // its code, so the flag alone yields only the heading and spacers. For
                        // example, if GetLevel returned 3 for ban and the user's level were 2,
                        // #ban would be left out while entries at level 2 or below stay.
                        if ( userobj.admin || userobj.host )
                        {
                                lines.Add( "\u000314" );

                                lines.Add( "\u000314" + "\u0007" + "admin commands" );
                                lines.Add( "\u000314" );

                                // The comparison is >=, so a user whose level equals the
                                // configured level for a code sees that command.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.quiz ) )
                                        lines.Add( "\u000314" + "#quiz start | stop  ->  start or stop the quiz game" );

                                // The level is looked up again for each entry rather than cached.
                                // A change in CommandLevels between two calls could therefore show
                                // in the next help request.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.clear ) )
                                        lines.Add( "\u000314" + "#clearscreen  ->  clear everyone's screens in your current vroom" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.shout ) )
                                        lines.Add( "\u000314" + "#shout <text>  ->  send message to all vrooms" );

                                // The four greet message entries all use the greetmsg code, so
                                // they always appear or vanish together even though they are
                                // separate commands.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.greetmsg ) )
                                        lines.Add( "\u000314" + "#greetmsg <on | off>  ->  enable the greet message" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.greetmsg ) )
                                        lines.Add( "\u000314" + "#listgreetmsg  ->  view all the greetings currently set" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.greetmsg ) )
                                        lines.Add( "\u000314" + "#addgreetmsg <message>  ->  add a greet message to the list of greetings" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.greetmsg ) )
                                        lines.Add( "\u000314" + "#remgreetmsg <msg_id>  ->  remove a greet message from the list of greetings" );

                                // pmgreetmsg has its own code, independent of the four greetmsg
                                // lines above.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.pmgreetmsg ) )
                                        lines.Add( "\u000314" + "#pmgreetmsg <on | off | message>  ->  enable or update the greet message" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.idle ) )
                                        lines.Add( "\u000314" + "#idle <on | off>  ->  enable idle monitoring" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.anon ) )
                                        lines.Add( "\u000314" + "#anon <on | off>  ->  enable anon monitoring" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.vspy ) )
                                        lines.Add( "\u000314" + "#vspy <on | off>  ->  add or remove yourself from vroom spying" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.lastseen ) )
                                        lines.Add( "\u000314" + "#lastseen <on | off>  ->  enable last seen monitoring" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.roominfo ) )
                                        lines.Add( "\u000314" + "#roominfo <on | off>  ->  enable room information" );

                                // #general is listed here under its own level code, while the
                                // general section above is gated by Settings.general and the
                                // flags.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.general ) )
                                        lines.Add( "\u000314" + "#general <on | off>  ->  enable general commands" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.sharefiles ) )
                                        lines.Add( "\u000314" + "#sharefiles <on | off>  ->  enable file share monitoring" );

                                // Both #customnames forms share one code. A user who can list
                                // custom names can also see the on/off form, and the reverse holds
                                // too.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.customnames ) )
                                        lines.Add( "\u000314" + "#customnames  ->  list all usernames and their corresponding custom names" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.customnames ) )
                                        lines.Add( "\u000314" + "#customnames <on | off>  ->  enable custom names" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.caps ) )
                                        lines.Add( "\u000314" + "#caps <on | off>  ->  enable CAPS monitoring" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.stealth ) )
                                        lines.Add( "\u000314" + "#stealth <on | off>  ->  set admin command stealth mode" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.clock ) )
                                        lines.Add( "\u000314" + "#clock <on | off>  ->  enable the topic clock" );


                                // whois and whowas use separate codes, so a user may be shown one
                                // without the other.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.whois ) )
                                        lines.Add( "\u000314" + "#whois <user_id>  ->  detailed user information" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.whowas ) )
                                        lines.Add( "\u000314" + "#whowas <search_query>  ->  query whowas records by name or IP address" );


                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.move ) )
                                        lines.Add( "\u000314" + "#move <user_id> <number>  ->  move a user to a different vroom" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.changename ) )
                                        lines.Add( "\u000314" + "#changename <user_id> <new_name>  ->  change a user's name" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.oldname ) )
                                        lines.Add( "\u000314" + "#oldname <user_id>  ->  restore a user's name" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.kill ) )
                                        lines.Add( "\u000314" + "#kill <user_id>  ->  disconnect a user" );

                                // ban, unban and listbans each have their own code. The configured
                                // levels alone decide whether, say, #ban is listed without #unban.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.ban ) )
                                        lines.Add( "\u000314" + "#ban <user_id>  ->  ban a user" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.unban ) )
                                        lines.Add( "\u000314" + "#unban <user_id>  ->  unban a user" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.listbans ) )
                                        lines.Add( "\u000314" + "#listbans  ->  list all bans" );

                                // kiddy/unkiddy, muzzle/unmuzzle and the range ban trio follow the
                                // same pattern: one code per command, each compared independently.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.kiddy ) )
                                        lines.Add( "\u000314" + "#kiddy <user_id>  ->  kiddy a user" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.unkiddy ) )
                                        lines.Add( "\u000314" + "#unkiddy <user_id>  ->  unkiddy a user" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.muzzle ) )
                                        lines.Add( "\u000314" + "#muzzle <user_id>  ->  muzzle a user" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.unmuzzle ) )
                                        lines.Add( "\u000314" + "#unmuzzle <user_id>  ->  unmuzzle a user" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.rangeban ) )
                                        lines.Add( "\u000314" + "#rangeban <ip_range>  ->  ban an IP range" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.rangeunban ) )
                                        lines.Add( "\u000314" + "#rangeunban <range_id>  ->  unban an IP range" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.listrangebans ) )
                                        lines.Add( "\u000314" + "#listrangebans  ->  list all range bans" );

                                // cbans is gated separately from ban and rangeban, so seeing
                                // #cbans does not imply seeing the individual ban commands.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.cbans ) )
                                        lines.Add( "\u000314" + "#cbans  ->  clear all bans, range bans, and muzzles" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.addtopic ) )
                                        lines.Add( "\u000314" + "#addtopic <topic_text>  ->  update current vroom topic" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.remtopic ) )
                                        lines.Add( "\u000314" + "#remtopic  ->  remove current vroom topic" );

                                // Both #urltag forms share the urltag code and appear together.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.urltag ) )
                                        lines.Add( "\u000314" + "#urltag <on | off>  ->  enable or disable the URL Tag" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.urltag ) )
                                        lines.Add( "\u000314" + "#urltag <website> <text tag>  ->  update the URL Tag" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.echo ) )
                                        lines.Add( "\u000314" + "#echo <user_id> <echo_text>  ->  echo a user" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.unecho ) )
                                        lines.Add( "\u000314" + "#unecho <user_id>  ->  unecho a user" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.paint ) )
                                        lines.Add( "\u000314" + "#paint <user_id> <paint_text>  ->  paint a user" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.unpaint ) )
                                        lines.Add( "\u000314" + "#unpaint <user_id>  ->  unpaint a user" );

                                // bansend, ipsend and logsend each have their own code.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.bansend ) )
                                        lines.Add( "\u000314" + "#bansend <on | off>  ->  add or remove yourself from ban send" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.ipsend ) )
                                        lines.Add( "\u000314" + "#ipsend <on | off>  ->  add or remove yourself from ip send" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.logsend ) )
                                        lines.Add( "\u000314" + "#logsend <on | off>  ->  add or remove yourself from receiving the admin log" );

                                // The three filter entries (#filterhelp, #pmfilterhelp and
                                // #filter) all hang off the filter code.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.filter ) )
                                        lines.Add( "\u000314" + "#filterhelp  ->  filter system instructions on screen" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.filter ) )
                                        lines.Add( "\u000314" + "#pmfilterhelp  ->  filter system instructions in pm" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.filter ) )
                                        lines.Add( "\u000314" + "#filter <on | off>  ->  enable to word, file and join filters" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.roomsearch ) )
                                        lines.Add( "\u000314" + "#roomsearch <query>  ->  search custom ae and web channel list for rooms" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.define ) )
                                        lines.Add( "\u000314" + "#define <query>  ->  consult dictionary.com" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.urban ) )
                                        lines.Add( "\u000314" + "#urban <query>  ->  consult urban dictionary" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.wiki ) )
                                        lines.Add( "\u000314" + "#wiki <query>  ->  consult wikipedia" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.trace ) )
                                        lines.Add( "\u000314" + "#trace <user_id>  ->  trace user's country and dns" );

                                // listlang, translate and untranslate are checked against three
                                // separate codes, so the language list can be shown without the
                                // translate commands.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.listlang ) )
                                        lines.Add( "\u000314" + "#listlang  ->  language translation id list" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.translate ) )
                                        lines.Add( "\u000314" + "#translate <user_id> <language_id>  ->  translate a users language" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.untranslate ) )
                                        lines.Add( "\u000314" + "#untranslate <user_id>  ->  remove language translation for a user" );

                                // admins and adminmsg have separate codes even though both deal
                                // with the admin list.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.admins ) )
                                        lines.Add( "\u000314" + "#admins  ->  display admin list to current vroom" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.adminmsg ) )
                                        lines.Add( "\u000314" + "#adminmsg <text>  ->  send message to all admins" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.announce ) )
                                        lines.Add( "\u000314" + "#announce <text>  ->  send announcement to current vroom" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.addquote ) )
                                        lines.Add( "\u000314" + "#addquote <text>  ->  add a new quote" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.quotesearch ) )
                                        lines.Add( "\u000314" + "#quotesearch <text>  ->  search for specific quotes" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.clone ) )
                                        lines.Add( "\u000314" + "#clone <user_id> <text>  ->  clone a user" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.addkewltext ) )
                                        lines.Add( "\u000314" + "#addkewltext <user_id>  ->  at unicode text effect to a user" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.remkewltext ) )
                                        lines.Add( "\u000314" + "#remkewltext <user_id>  ->  remove unicode text effect from a user" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.lower ) )
                                        lines.Add( "\u000314" + "#lower <user_id>  ->  disable a users CAPS" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.unlower ) )
                                        lines.Add( "\u000314" + "#unlower <user_id>  ->  enable a users CAPS" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.stats ) )
                                        lines.Add( "\u000314" + "#stats  ->  display room stats" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.banstats ) )
                                        lines.Add( "\u000314" + "#banstats  ->  display information on admin ban activity" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.colors ) )
                                        lines.Add( "\u000314" + "#colors <on | off>  ->  enable or disable colors for regular users" );

                                // mtimeout has its own code, independent of muzzle and unmuzzle.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.mtimeout ) )
                                        lines.Add( "\u000314" + "#mtimeout <minutes>  ->  set muzzle timeout [0 = no limit]" );

                                // link, unlink and linkinfo each have their own code.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.link ) )
                                        lines.Add( "\u000314" + "#link <hashlink>  ->  link your room to someone else's" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.unlink ) )
                                        lines.Add( "\u000314" + "#unlink  ->  cancel room link session" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.linkinfo ) )
                                        lines.Add( "\u000314" + "#linkinfo  ->  display linked room's information" );
                                // #linkadmin has no code of its own and is shown at the kill
                                // level. Changing the kill level moves both #kill and #linkadmin.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.kill ) )
                                        lines.Add( "\u000314" + "#linkadmin <command> <name> [args]  ->  kill, ban, muzzle, unmuzzle, kiddy, unkiddy, lower, unlower or move a linked user" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.redirect ) )
                                        lines.Add( "\u000314" + "#redirect <user_id> <hashlink>  ->  redirect a user to a different chatroom" );

                                // Both #dtopic forms share the dtopic code.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.dtopic ) )
                                        lines.Add( "\u000314" + "#dtopic <on | off>  ->  enable or disable the dynamic topic" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.dtopic ) )
                                        lines.Add( "\u000314" + "#dtopic <message>  ->  update the dynamic topic's message [+e +n +ip +v]" );

                                // All four dynamic URL entries, including #newdurl, #remdurl and
                                // #listdurls whose names differ from the code, are gated by the
                                // durl level.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.durl ) )
                                        lines.Add( "\u000314" + "#durl <on | off>  ->  enable or disable the dynamic url tag" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.durl ) )
                                        lines.Add( "\u000314" + "#newdurl <address> <message>  ->  add a dynamic url to the list" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.durl ) )
                                        lines.Add( "\u000314" + "#remdurl <url_id>  ->  remove a dynamic url from the list" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.durl ) )
                                        lines.Add( "\u000314" + "#listdurls  ->  display a list of the dynamic urls current set and their ids" );

                                // changemessage and oldmessage, like changename and oldname above,
                                // are checked separately.
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.changemessage ) )
                                        lines.Add( "\u000314" + "#changemessage <user_id> <message>  ->  change user's personal message" );
                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.oldmessage ) )
                                        lines.Add( "\u000314" + "#oldmessage <user_id>  ->  restore user's personal message" );

                                if ( userobj.level >= CommandLevels.GetLevel( CommandLevels.LevelCodes.disableavatar ) )
                                        lines.Add( "\u000314" + "#disableavatar <user_id>  ->  clear the user's avatar" );
			}

			// The host section depends on the host flag alone and has no level checks. Hosts also
			// passed the admin section above, where their entries were still filtered by level.
			if ( userobj.host )
			{
                                lines.Add( "\u000314" );

                                lines.Add( "\u000314" + "\u0007" + "host commands" );
                                lines.Add( "\u000314" );

                                lines.Add( "\u000314" + "#hostclone <user_id> <text>  ->  discrete user clone" );
                                lines.Add( "\u000314" + "#hostkill <user_id>  ->  discrete user disconnect" );

                                lines.Add( "\u000314" + "#hostban <user_id>  ->  discrete user ban" );
                                lines.Add( "\u000314" + "#hostunban <ban_id>  ->  discrete user unban" );
                                lines.Add( "\u000314" + "#hostcbans  ->  discrete ban list clear" );

                                lines.Add( "\u000314" + "#hostmuzzle <user_id>  ->  discrete user muzzle" );
                                lines.Add( "\u000314" + "#hostunmuzzle <user_id>  ->  discrete user unmuzzle" );

				lines.Add( "\u000314" + "#loadmotd  ->  reload the message of the day file" );
				lines.Add( "\u000314" + "#loadtemplate  ->  reload the strings template file" );

				// Entries in this block are listed for every host without checking userobj.level.
				lines.Add( "\u000314" + "#addautologin <user_id> <1 to 4>  ->  add a user to auto login" );			
				lines.Add( "\u000314" + "#remautologin <login_id>  ->  remove a user from auto log" );
				lines.Add( "\u000314" + "#autologins  ->  list all auto logins and their id's" );

				lines.Add( "\u000314" + "#grant <user_id> <1 to 4>  ->  grant temporary admin status to a user" );
				lines.Add( "\u000314" + "#ungrant <user_id>  ->  ungrant admin status from a user" );

				lines.Add( "\u000314" + "#enableadmins  ->  enable admin system" );
				lines.Add( "\u000314" + "#disableadmins ->  disable admin system" );

				lines.Add( "\u000314" + "#status <message>  ->  change host status on Room Info" );

				lines.Add( "\u000314" + "#cloak <on | off>  ->  enable so only hosts can see you on the userlist" );

				lines.Add( "\u000314" + "#pmroom <message>  ->  send a pm message to everyone in the room" );

				lines.Add( "\u000314" + "#addlinkallow <hashlink>  ->  let a room link to yours" );
				lines.Add( "\u000314" + "#remlinkallow <room name>  ->  remove a room from the link allow list" );
				lines.Add( "\u000314" + "#listlinkallow  ->  list the rooms that may link to yours" );

				lines.Add( "\u000314" + "#history <on | off>  ->  enable or disable the chat history feature" );
                        }

                        // The footer is added for every user, so the list always ends with two
                        // spacers around the note lines and then the border.
                        lines.Add( "\u000314" );
                        lines.Add( "\u000314" + "All commands can start with either # or /" );
                        // These note lines are plain entries, so they are sent like any other line
                        // in both modes.
                        lines.Add( "\u000314" + "and can be sent to the main chat or Server's pm" );
                        lines.Add( "\u000314" );

                        lines.Add( "\u000314" + "-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-" );

                        // The lines are sent one packet per entry in list order. For example, a
                        // regular user with Settings.general off gets the 12 global lines plus the
                        // 5 footer lines, 17 in all. In main mode that is 17 announce packets; in
                        // PM mode the 4 bare-prefix spacers are dropped, leaving 13 PMs.
                        foreach ( string s in lines )
                        {
                                if ( in_main )
                                {
                                        // In main mode the bare spacers are sent too, as
                                        // announcements containing only the prefix.
                                        userobj.SendOutboundPacket( ServerOutboundPackets.AnnoucePacket( s ) );
                                }
                                else
                                {
                                        // The check is an exact string comparison with the bare
                                        // prefix, so a spacer carrying any extra character would
                                        // still be sent. Every PM shows CoreSettings.room_bot as
                                        // its sender.
                                        if ( s != "\u000314" ) userobj.SendOutboundPacket( ServerOutboundPackets.PMPacket( CoreSettings.room_bot, s ) );
                                }
                        }
                }

                /// <summary>
                /// Handles one decoded packet from a SCAS connection. The id selects the action,
                /// and the packet is read sequentially, so each case must read its fields in the
                /// order they were written. Ids with no case fall out of the switch with no effect
                /// and no disconnect.
                /// </summary>
                private void ProcessReceivedSCASPacket( SCASObject scas, byte id, AresDataPacket packet )
                {
                        // Before login only id 1 is accepted. Any other id disconnects and returns
                        // at once, so none of the forwarding cases below can run for a connection
                        // that has not logged in.
                        if ( scas.logged_in == false && id != 1 ) { scas.Disconnect(); return; }

                        switch ( id )
                        {
                                // Id 1 is the join handshake. This method never sets logged_in
                                // itself; it only reads it.
                                case 1:
                                {
                                        // A repeated id 1 after login is ignored rather than
                                        // re-running the join, so the guid and version stored by
                                        // the first join are kept.
                                        if ( scas.logged_in ) break;

                                        // The guid and then the 16-bit version are read and stored
                                        // on the scas object before the check, so OnSCASJoinCheck
                                        // can inspect them.
                                        scas.scas_guid = packet.ReadGuid();
                                        scas.scas_version = packet.ReadInt16();

                                        // On success OnSCASJoin runs; on failure the connection is
                                        // dropped and nothing further from it is handled here.
                                        if ( OnSCASJoinCheck( scas ) )
                                        {
                                                OnSCASJoin( scas );
                                        }
                                        else
                                        {
                                                scas.Disconnect();
                                        }

                                        break;
                                }

                                // Ids 11, 12 and 13 set a virtual topic at three scopes (one user,
                                // one vroom, or everyone) through the matching
                                // Topics.SetVirtualTopic overload.
                                case 11:
                                {
                                        // The user id is read before the topic, so the layout of
                                        // id 11 is a 16-bit id followed by a string.
                                        UInt16 user_id = packet.ReadInt16();

			                string topic = packet.ReadString();

                                        // If no user has this id, the case does nothing. The topic
                                        // has already been consumed from the packet either way.
                                        UserObject userobj = UserPool.GetUserById( user_id );

					if ( userobj != null )
					{
					        Topics.SetVirtualTopic( userobj, topic );
                                        }

                                        break;
                                }

                                case 12:
                                {
                                        // The vroom number is passed on exactly as read; no lookup
                                        // is made here.
                                        UInt16 vroom = packet.ReadInt16();

                                        string topic = packet.ReadString();

                                        Topics.SetVirtualTopic( vroom, topic );

                                        break;
                                }

                                case 13:
                                {
                                        // Id 13 carries only the topic string and no target.
                                        string topic = packet.ReadString();

                                        Topics.SetVirtualTopic( topic );

                                        break;
                                }

				// Ids 21 to 23 send a URL packet (title, then url) to one user, one vroom or all
				// users, following the same scope pattern as 11 to 13.
				case 21:
				{
					UInt16 user_id = packet.ReadInt16();
					string title = packet.ReadString();
					string url = packet.ReadString();

					// A missing user skips the send silently.
					UserObject userobj = UserPool.GetUserById( user_id );

					if ( userobj != null )
					{
						userobj.SendOutboundPacket( ServerOutboundPackets.UrlPacket( title, url ) );
					}

					break;
				}

				case 22:
				{
					UInt16 vroom = packet.ReadInt16();
					string title = packet.ReadString();
					string url = packet.ReadString();

					// Only users in the given vroom receive the URL packet; id 23 below sends to
					// everyone.
					UserPool.Broadcast( vroom, ServerOutboundPackets.UrlPacket( title, url ) );

					break;
				}

				case 23:
				{
					string title = packet.ReadString();
					string url = packet.ReadString();

					UserPool.Broadcast( ServerOutboundPackets.UrlPacket( title, url ) );

					break;
				}

                                // Ids 30 to 34 send announcements: 30 to everyone, 31 to admins,
                                // 32 to hosts, 33 to one vroom and 34 to one user. Only 30 and 33
                                // can relay over the room link.
                                case 30:
                                {
                                        string output = packet.ReadString();

                                        UserPool.Broadcast( ServerOutboundPackets.AnnoucePacket( output ) );

					// IsLinking is checked first, so nothing is sent over link_client when no link
					// session exists. The link gets a LinkAnnouncePacket, not the local announce
					// packet.
					if ( link_client.IsLinking() ) link_client.SendOutboundPacket( ServerOutboundPackets.LinkAnnouncePacket( output ) );

                                        break;
				}

                                case 31:
                                {
                                        string output = packet.ReadString();

                                        // Admin-only and host-only announcements stay local and
                                        // are never relayed over the link.
                                        UserPool.BroadcastToAdmins( ServerOutboundPackets.AnnoucePacket( output ) );

                                        break;
                                }

                                case 32:
                                {
                                        string output = packet.ReadString();

                                        UserPool.BroadcastToHosts( ServerOutboundPackets.AnnoucePacket( output ) );

                                        break;
                                }

                                // Case order in the source does not matter; 34 is matched by value
                                // like the rest.
                                case 34:
                                {
                                        UInt16 user_id = packet.ReadInt16();

                                        string output = packet.ReadString();

                                        // A missing user drops the announcement silently.
                                        UserObject userobj = UserPool.GetUserById( user_id );

					if ( userobj != null )
					{
					        userobj.SendOutboundPacket( ServerOutboundPackets.AnnoucePacket( output ) );
                                        }

                                        break;
                                }

                                case 33:
                                {
                                        UInt16 vroom = packet.ReadInt16();

                                        string output = packet.ReadString();

                                        UserPool.Broadcast( vroom, ServerOutboundPackets.AnnoucePacket( output ) );

                                        // Only vroom 0 relays over the link; announcements to any
                                        // other vroom stay local. For example, vroom 0 with text
                                        // "hi" reaches vroom 0 users and, while linking, the
                                        // linked room, whereas vroom 5 reaches only vroom 5 users.
                                        if ( vroom == 0 && link_client.IsLinking() ) link_client.SendOutboundPacket( ServerOutboundPackets.LinkAnnouncePacket( output ) );

                                        break;
                                }

                                // Ids 43 and 44 post text into one vroom under a supplied nick, as
                                // public text or as an emote. The nick is not checked against
                                // connected users.
                                case 43:
                                {
					UInt16 vroom = packet.ReadInt16();

                                        string nick = packet.ReadString();
                                        string output = packet.ReadString();

                                        // The wire layout is vroom, nick, then text, and the reads
                                        // above follow that order.
                                        UserPool.Broadcast( vroom, ServerOutboundPackets.PublicTextPacket( nick, output ) );

					break;
				}

                                case 44:
                                {
					UInt16 vroom = packet.ReadInt16();

                                        string nick = packet.ReadString();
                                        string output = packet.ReadString();

                                        UserPool.Broadcast( vroom, ServerOutboundPackets.EmoteTextPacket( nick, output ) );

					break;
				}

                        	// Ids 51 to 55 send PMs under a supplied sender name: 51 to everyone,
                        	// 52 to admins, 53 to hosts, 54 to one vroom and 55 to one user. None
                        	// of them relay over the link.
                        	case 51:
                                {
                                        string from = packet.ReadString();
					string message = packet.ReadString();

					// The from string is used only as the displayed sender and is not looked up.
					UserPool.Broadcast( ServerOutboundPackets.PMPacket( from, message ) );

					break;
				}

                                case 52:
                                {
                                        string from = packet.ReadString();
                                        string message = packet.ReadString();

                                        UserPool.BroadcastToAdmins( ServerOutboundPackets.PMPacket( from, message ) );

                                        break;
				}

				case 53:
				{
                                        string from = packet.ReadString();
                                        string message = packet.ReadString();

                                        UserPool.BroadcastToHosts( ServerOutboundPackets.PMPacket( from, message ) );

                                        break;
				}

                                case 54:
                                {
                                        // The vroom comes before the sender and message, so the
                                        // layout is a number followed by two strings.
                                        UInt16 vroom = packet.ReadInt16();

                                        string from = packet.ReadString();
                                        string message = packet.ReadString();

                                        UserPool.Broadcast( vroom, ServerOutboundPackets.PMPacket( from, message ) );

                                        break;
				}

                                case 55:
                                {
					UInt16 user_id = packet.ReadInt16();

                                        string name = packet.ReadString();
                                        string message = packet.ReadString();

                                        UserObject userobj = UserPool.GetUserById( user_id );

					// A missing user drops the PM silently; the strings have already been read.
					if ( userobj != null ) userobj.SendOutboundPacket( ServerOutboundPackets.PMPacket( name, message ) );

					break;
				}
			}
                }
        }
}
