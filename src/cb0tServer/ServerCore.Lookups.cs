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
        private DictionaryDefinition dictionary = new DictionaryDefinition();
        private UrbanDictionary urban = new UrbanDictionary();
        private Wikipedia wikipedia = new Wikipedia();
        private ISPTrace isp_trace = new ISPTrace();

        private bool LookupCommand(UserObject userobj, string command, string args, bool in_main)
        {
            if (!(userobj.admin || userobj.host)) return false;

            string[] langs = translator.Languages();
            string[] words = args.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            ushort id = 0;
            int lang = -1;
            UserObject target = words.Length > 0 && ushort.TryParse(words[0], out id) ? UserPool.GetUserById(id) : null;

            if (command == "define" && args.Length > 0 && userobj.level >= CommandLevels.GetLevel(CommandLevels.LevelCodes.define))
            {
                dictionary.Query(userobj.vroom, args);
            }
            else if (command == "urban" && args.Length > 0 && userobj.level >= CommandLevels.GetLevel(CommandLevels.LevelCodes.urban))
            {
                urban.Query(userobj.vroom, args);
            }
            else if (command == "wiki" && args.Length > 0 && userobj.level >= CommandLevels.GetLevel(CommandLevels.LevelCodes.wiki))
            {
                wikipedia.Query(userobj.vroom, args);
            }
            else if (command == "trace" && userobj.level >= CommandLevels.GetLevel(CommandLevels.LevelCodes.trace))
            {
                IPAddress ip;

                if (target != null)
                    isp_trace.Query(userobj.vroom, target);
                else if (words.Length > 0 && !ushort.TryParse(words[0], out id) && IPAddress.TryParse(words[0], out ip))
                    isp_trace.QueryByIP(userobj.vroom, ip.ToString());
            }
            else if (command == "listlang" && userobj.level >= CommandLevels.GetLevel(CommandLevels.LevelCodes.listlang))
            {
                for (int i = 0; i < langs.Length; i++)
                    Reply(userobj, in_main, i + " - " + langs[i]);
            }
            else if (command == "translate" && userobj.level >= CommandLevels.GetLevel(CommandLevels.LevelCodes.translate))
            {
                if (target != null && words.Length > 1 && int.TryParse(words[1], out lang) && lang >= 0 && lang < langs.Length)
                {
                    target.translate = true;
                    target.translate_type = lang;
                    Reply(userobj, in_main, target.name + " is now translated " + langs[lang]);
                }
            }
            else if (command == "untranslate" && userobj.level >= CommandLevels.GetLevel(CommandLevels.LevelCodes.untranslate))
            {
                if (target != null)
                {
                    target.translate = false;
                    Reply(userobj, in_main, target.name + " is no longer translated");
                }
            }
            else return false;

            return true;
        }
    }
}
