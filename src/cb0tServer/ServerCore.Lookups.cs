/*
 * Runs the lookup and translation commands. Each checks the caller's level with Allowed, then
 * either passes the query to one of the lookup objects held in the fields below or sets a user's
 * translation. Lookups are given the caller's vroom, not the caller alone. A command it does not
 * handle returns false so other handlers can try it.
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
        /// <summary>
        /// One instance of each lookup is kept for the life of the core and shared by every caller.
        /// </summary>
        private DictionaryDefinition dictionary = new DictionaryDefinition();
        private UrbanDictionary urban = new UrbanDictionary();
        private Wikipedia wikipedia = new Wikipedia();
        private ISPTrace isp_trace = new ISPTrace();

        private bool LookupCommand(UserObject userobj, string command, string args, bool in_main)
        {
            // Fetched on every call, so listlang and translate use the same numbering: the number
            // listlang shows is the index into this array.
            string[] langs = translator.Languages();
            UserObject target;
            string rest;
            IPAddress ip;
            int lang;

            switch (command)
            {
                case "define":
                    // Empty arguments are ignored silently, as is a caller without the level.
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.define) && args.Length > 0)
                        dictionary.Query(userobj.vroom, args);
                    return true;

                case "urban":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.urban) && args.Length > 0)
                        urban.Query(userobj.vroom, args);
                    return true;

                case "wiki":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.wiki) && args.Length > 0)
                        wikipedia.Query(userobj.vroom, args);
                    return true;

                case "trace":
                    if (!Allowed(userobj, in_main, CommandLevels.LevelCodes.trace))
                        return true;
                    // Text with a dot that parses as an address is traced directly. Anything else,
                    // such as a plain number that IPAddress.TryParse would also accept, is taken
                    // as a user name.
                    if (args.IndexOf('.') > -1 && IPAddress.TryParse(args, out ip))
                        isp_trace.QueryByIP(userobj.vroom, args);
                    else if ((target = TargetUser(userobj, in_main, args, out rest)) != null)
                        isp_trace.Query(userobj.vroom, target);
                    return true;

                case "listlang":
                    if (Allowed(userobj, in_main, CommandLevels.LevelCodes.listlang))
                        for (int i = 0; i < langs.Length; i++)
                            Reply(userobj, in_main, i + " - " + langs[i]);
                    return true;

                case "translate":
                    if (!Allowed(userobj, in_main, CommandLevels.LevelCodes.translate))
                        return true;
                    target = TargetUser(userobj, in_main, args, out rest);
                    // The language must be an index shown by listlang: "#translate bob 2" picks
                    // langs[2]. A missing user, a non-number or an index out of range does nothing
                    // here.
                    if (target != null && int.TryParse(rest, out lang) && lang >= 0 && lang < langs.Length)
                    {
                        target.translate = true;
                        target.translate_type = lang;
                        Reply(userobj, in_main, target.name + " is now translated " + langs[lang]);
                    }
                    return true;

                case "untranslate":
                    if (!Allowed(userobj, in_main, CommandLevels.LevelCodes.untranslate))
                        return true;
                    target = TargetUser(userobj, in_main, args, out rest);
                    if (target != null)
                    {
                        target.translate = false;
                        Reply(userobj, in_main, target.name + " is no longer translated");
                    }
                    return true;
            }

            return false;
        }
    }
}
