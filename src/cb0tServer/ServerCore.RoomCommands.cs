/*
 * Handles the room's settings commands. Each case checks the caller's level with Allowed, then
 * changes a setting, a list or the quiz state, and replies or broadcasts. RoomCommand returns true
 * once it recognises a command name, whether or not the command was allowed or its arguments made
 * sense. It returns false otherwise, so the caller can try other handlers. Most on/off settings go
 * through Switch, which saves Settings and reports the change. Its return value tells whether args
 * was on or off, and several cases use that to treat any other text as a new message. filter_help
 * is the fixed text shown by the filter help commands.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using Ares.ServerComponents;

namespace cb0tServer
{
    public partial class ServerCore
    {
        private bool RoomCommand(UserObject userobj, string command, string args, bool in_main)
        {
            int id;
            // args is split at the first space only, so "a b c" gives "a" and "b c". With no
            // space, parts has a single element.
            string[] parts = args.Split(new char[] { ' ' }, 2);

            switch (command)
            {
                case "quiz":
                    if (!Allowed(userobj, in_main, CommandLevels.LevelCodes.quiz))
                        return true;
                    // start works only while the quiz is stopped, and stop only while it runs. Any
                    // other args do nothing but still count as handled.
                    if (args == "start" && !QuizOn)
                    {
                        // Refuses to start when quiz.txt has no usable lines or cannot be read, so
                        // the timer always has a question to ask.
                        if (QuizQuestion() == null)
                        {
                            Reply(userobj, in_main, "\x000314There are no quiz questions");
                            return true;
                        }
                        QuizOn = true;
                        QuizState = 0;
                        // A QuizTick of 0 makes QuizOnTimer ask the first question on its next
                        // tick rather than after five seconds.
                        QuizTick = 0;
                        UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000312quiz started by " + userobj.name));
                    }
                    else if (args == "stop" && QuizOn)
                    {
                        // Stopping keeps QuizPosition, so a later start asks from where the quiz
                        // left off.
                        QuizOn = false;
                        UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000312quiz stopped by " + userobj.name));
                    }
                    return true;

                case "greetmsg":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.greetmsg))
                        Switch(userobj, in_main, args, ref Settings.greet, "greet message");
                    return true;

                case "listgreetmsg":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.greetmsg))
                        Greetings.ViewMessages(userobj);
                    return true;

                case "addgreetmsg":
                    // Empty text is ignored, though the command still counts as handled.
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.greetmsg) && args.Length > 0)
                    {
                        Greetings.AddMessage(args);
                        Reply(userobj, in_main, "\x000314greet message added");
                    }
                    return true;

                case "remgreetmsg":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.greetmsg))
                        Reply(userobj, in_main, int.TryParse(args, out id) && Greetings.RemMessage(id) ?
                            "\x000314greet message " + id + " removed" : "\x000314Unknown greet message id: " + args);
                    return true;

                case "pmgreetmsg":
                    // on or off switches the pm greeting, and any other non-empty text becomes the
                    // message itself. So the message cannot be set to the words on or off.
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.pmgreetmsg) &&
                        !Switch(userobj, in_main, args, ref Settings.pmgreet, "pm greet message") && args.Length > 0)
                    {
                        // Saved straight away, because Switch did not run Save on this path.
                        Settings.pmgreet_msg = args;
                        Settings.Save();
                        Reply(userobj, in_main, "\x000314pm greet message updated");
                    }
                    return true;

                case "idle":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.idle))
                        Switch(userobj, in_main, args, ref Settings.idle, "idle monitoring");
                    return true;

                case "anon":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.anon))
                        Switch(userobj, in_main, args, ref Settings.anon, "anon monitoring");
                    return true;

                case "lastseen":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.lastseen))
                        Switch(userobj, in_main, args, ref Settings.last_seen, "last seen monitoring");
                    return true;

                case "roominfo":
                    // Switching room info on also sends the announcement at once.
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.roominfo) &&
                        Switch(userobj, in_main, args, ref Settings.room_info, "room information") && Settings.room_info)
                        OnRoomInfo();
                    return true;

                case "general":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.general))
                        Switch(userobj, in_main, args, ref Settings.general, "general commands");
                    return true;

                case "sharefiles":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.sharefiles))
                        Switch(userobj, in_main, args, ref Settings.sharefiles, "file share monitoring");
                    return true;

                case "customnames":
                    if (!Allowed(userobj, in_main, CommandLevels.LevelCodes.customnames))
                        return true;
                    // With on or off, custom names are switched. With other args, nothing happens.
                    // With no args, the stored names are listed.
                    if (args.Length > 0)
                        Switch(userobj, in_main, args, ref Settings.customname, "custom names");
                    else if (NameHelpers.GetCustomNames() == null)
                        Reply(userobj, in_main, "\x000314No custom names");
                    else
                        foreach (CustomNameItem item in NameHelpers.GetCustomNames())
                            Reply(userobj, in_main, "\x000314" + item.name + " - " + item.text);
                    return true;

                case "caps":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.caps))
                        Switch(userobj, in_main, args, ref Settings.caps, "caps monitoring");
                    return true;

                case "stealth":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.stealth))
                        Switch(userobj, in_main, args, ref Settings.stealth, "stealth mode");
                    return true;

                case "clock":
                    // Topics are resent after either on or off, so users get the topic again under
                    // the new setting.
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.clock) &&
                        Switch(userobj, in_main, args, ref Settings.clock, "topic clock"))
                        SendTopics();
                    return true;

                case "colors":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.colors))
                        Switch(userobj, in_main, args, ref Settings.colors, "colors");
                    return true;

                case "filter":
                    // Turning the filter on first reloads all four lists from disk. Turning it off
                    // only clears the flag.
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.filter) &&
                        Switch(userobj, in_main, args, ref Settings.filter, "filter") && Settings.filter)
                    {
                        WordFilters.LoadFilters();
                        FileFilters.LoadFilters();
                        JoinFilters.LoadFilters();
                        PMFilters.LoadFilters();
                    }
                    return true;

                case "filterhelp":
                case "pmfilterhelp":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.filter))
                        foreach (string line in filter_help)
                            Reply(userobj, command == "filterhelp", "\x000314" + line);
                    return true;

                case "addtopic":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.addtopic) && args.Length > 0)
                    {
                        Topics.AddTopic(userobj, args);
                        // The topics are resent to every logged-in user right after the change.
                        SendTopics();
                    }
                    return true;

                case "remtopic":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.remtopic))
                    {
                        Topics.RemoveTopic(userobj);
                        SendTopics();
                    }
                    return true;

                case "urltag":
                    if (!Allowed(userobj, in_main, CommandLevels.LevelCodes.urltag))
                        return true;
                    // on or off switches the tag, and "#urltag <url> <tag text>" sets both parts.
                    // A single other word returns without saving or replying.
                    if (args == "on" || args == "off")
                        UrlTag.Enabled = args == "on";
                    else if (parts.Length == 2)
                    {
                        UrlTag.Url = parts[0];
                        // Only the tag is trimmed. The url is the text before the first space, so
                        // it cannot hold spaces.
                        UrlTag.Tag = parts[1].Trim();
                    }
                    else
                        return true;
                    UrlTag.SaveUrlTag();
                    // When the tag is disabled, an empty url and tag are broadcast instead of the
                    // stored ones.
                    UserPool.Broadcast(UrlTag.Enabled ? ServerOutboundPackets.UrlPacket() : ServerOutboundPackets.UrlPacket("", ""));
                    Reply(userobj, in_main, "\x000314url tag updated");
                    return true;

                case "dtopic":
                    if (!Allowed(userobj, in_main, CommandLevels.LevelCodes.dtopic))
                        return true;
                    // As with pmgreetmsg, on or off switches the setting and other text becomes
                    // the topic text. The topics are resent in every case, even when args is
                    // empty.
                    if (!Switch(userobj, in_main, args, ref Settings.dtopic, "dynamic topic") && args.Length > 0)
                    {
                        Settings.dtopic_msg = args;
                        Settings.Save();
                        Reply(userobj, in_main, "\x000314dynamic topic updated");
                    }
                    SendTopics();
                    return true;

                case "durl":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.durl))
                        Switch(userobj, in_main, args, ref Settings.durl, "dynamic url");
                    return true;

                case "newdurl":
                    // Needs both parts, as in "#newdurl <address> <message>". Only the message is
                    // trimmed.
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.durl) && parts.Length == 2)
                    {
                        DynamicUrls.Add(parts[0], parts[1].Trim());
                        Reply(userobj, in_main, "\x000314dynamic url added");
                    }
                    return true;

                case "remdurl":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.durl))
                        Reply(userobj, in_main, int.TryParse(args, out id) && DynamicUrls.Remove(id) ?
                            "\x000314dynamic url " + id + " removed" : "\x000314Unknown url id: " + args);
                    return true;

                case "listdurls":
                    if (!Allowed(userobj, in_main, CommandLevels.LevelCodes.durl))
                        return true;
                    // Entries are numbered from 0 by their position in the array GetUrls returns.
                    DynamicUrlItem[] urls = DynamicUrls.GetUrls();
                    // An empty list gets one notice, and the loop then sends nothing.
                    if (urls.Length == 0)
                        Reply(userobj, in_main, "\x000314No dynamic urls");
                    for (int i = 0; i < urls.Length; i++)
                        Reply(userobj, in_main, "\x000314" + i + " - " + urls[i].address + " " + urls[i].message);
                    return true;

                case "addquote":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.addquote) && args.Length > 0)
                    {
                        // Quotes.Add receives the whole args, spaces included.
                        Quotes.Add(args);
                        Reply(userobj, in_main, "\x000314quote added");
                    }
                    return true;

                case "quotesearch":
                    // Search text is required; with none, nothing is sent.
                    if (!Allowed(userobj, in_main, CommandLevels.LevelCodes.quotesearch) || args.Length == 0)
                        return true;
                    string[] found = Quotes.Search(args);
                    if (found.Length == 0)
                        Reply(userobj, in_main, "\x000314No quotes found");
                    // Sends one reply per match, in the order Search returns them.
                    foreach (string quote in found)
                        Reply(userobj, in_main, "\x000314" + quote);
                    return true;
            }

            return false;
        }

        // #<command> on | off: sets the switch, saves it and tells the user; false for other args
        private bool Switch(UserObject userobj, bool in_main, string args, ref bool setting, string name)
        {
            // Only the exact lowercase words on and off are accepted. Anything else leaves the
            // setting untouched and unsaved, and sends nothing.
            if (args != "on" && args != "off")
                return false;

            // setting is passed by ref, so this writes straight into the Settings field the caller
            // named, before Save persists it.
            setting = args == "on";
            Settings.Save();
            Reply(userobj, in_main, "\x000314" + name + " is " + args);
            return true;
        }

        /// <summary>
        /// Sent line by line by #filterhelp and #pmfilterhelp, each line behind a color prefix. The
        /// empty entries are sent as the prefix alone and separate the sections.
        /// </summary>
        private static string[] filter_help = new string[]
        {
            "\x0007FILTER SYSTEM",
            "#filter on reloads the four filter lists and applies them, #filter off stops them:",
            "word filter: data/wordfilters.xml, public text and emotes",
            "file filter: data/filefilters.xml, names of shared files",
            "join filter: data/joinfilters.xml, joining users",
            "pm filter: data/pmfilters.xml, private messages",
            "each file: <filters> holding <filter> items of <trigger>, <type> and <args>, each element on a line of its own, every value Base64 of its UTF-8 text",
            "",
            "word filter (trigger: text in the line, any case):",
            "censor - the line is not shown",
            "replace - the trigger in the line becomes args",
            "kill / ban / muzzle - the user is kicked, banned or muzzled (not admins)",
            "announce / pm / clone - after the line, args [+n +ip] to the vroom, in pm from the bot, or said as the user",
            "",
            "file filter (trigger: text in the file name, any case):",
            "kill / ban - the user is kicked or banned (not admins, not for audio files)",
            "pm / announce / clone - args [+f +n +ip] in pm from the bot, to the vroom, or said as the user",
            "",
            "join filter (trigger: start of the address or text in the name unless said otherwise):",
            "censor - the trigger is taken out of the name (trigger: text in the name)",
            "ipban - refused (trigger: start of the address or local address)",
            "nameban - refused (trigger: text in the name)",
            "portban - refused (trigger: dc port)",
            "versionban - refused (trigger: start of the client version)",
            "changename - the name becomes args",
            "move - joins vroom args",
            "redirect - sent to the room of hashlink args",
            "reservename - name args is refused unless from address trigger",
            "antiflood - no flood check (trigger: the whole address)",
            "echo / paint - echoes or paints args [+n +ip]",
            "clone / announce / pm - args [+n +ip] said as the user, to the vroom, or in pm from the bot",
            "changemessage - personal message args",
            "ipsend / logsend / bansend / vspy - switched on for an admin of that command's level",
            "disableavatar - no avatar",
            "",
            "pm filter (trigger: text in the pm, any case; not admins):",
            "kill / ban - the user is kicked or banned",
            "censor - the pm is not sent"
        };
    }
}
