/*
 * Maps each admin command code to the lowest admin level allowed to run it. Sixteen commands need
 * level 2, thirteen need level 3 and five need level 4; every other code falls through to 1.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    internal static class CommandLevels
    {
        // the lowest admin level (1 to 4; hosts are 5) that may use each command
        public static byte GetLevel(CommandLevels.LevelCodes code)
        {
            // A code found in no case, such as kill or muzzle, gets 1; a new command needs a case
            // here only if it should require a higher level.
            switch (code)
            {
                case LevelCodes.ban:
                case LevelCodes.unban:
                case LevelCodes.listbans:
                case LevelCodes.banstats:
                case LevelCodes.shout:
                case LevelCodes.redirect:
                case LevelCodes.mtimeout:
                case LevelCodes.addtopic:
                case LevelCodes.remtopic:
                case LevelCodes.greetmsg:
                case LevelCodes.pmgreetmsg:
                case LevelCodes.urltag:
                case LevelCodes.dtopic:
                case LevelCodes.durl:
                case LevelCodes.quiz:
                case LevelCodes.linkinfo:
                    return 2;

                case LevelCodes.cbans:
                case LevelCodes.rangeban:
                case LevelCodes.rangeunban:
                case LevelCodes.listrangebans:
                case LevelCodes.idle:
                case LevelCodes.anon:
                case LevelCodes.lastseen:
                case LevelCodes.roominfo:
                case LevelCodes.sharefiles:
                case LevelCodes.customnames:
                case LevelCodes.caps:
                case LevelCodes.clock:
                case LevelCodes.colors:
                    return 3;

                // The highest level given out here, covering the link and unlink commands along
                // with stealth, filter and general.
                case LevelCodes.general:
                case LevelCodes.stealth:
                case LevelCodes.filter:
                case LevelCodes.link:
                case LevelCodes.unlink:
                    return 4;

                default:
                    return 1;
            }
        }

        /// <summary>
        /// Members are in alphabetical order with implicit values, so inserting one changes the
        /// numeric value of every member after it.
        /// </summary>
        public enum LevelCodes
        {
            addkewltext,
            addquote,
            addtopic,
            adminmsg,
            admins,
            announce,
            anon,
            ban,
            bansend,
            banstats,
            caps,
            cbans,
            changemessage,
            changename,
            clear,
            clock,
            clone,
            colors,
            customnames,
            define,
            disableavatar,
            dtopic,
            durl,
            echo,
            filter,
            general,
            greetmsg,
            idle,
            ipsend,
            kiddy,
            kill,
            lastseen,
            link,
            linkinfo,
            listbans,
            listlang,
            listrangebans,
            logsend,
            lower,
            move,
            mtimeout,
            muzzle,
            oldmessage,
            oldname,
            paint,
            pmgreetmsg,
            quiz,
            quotesearch,
            rangeban,
            rangeunban,
            redirect,
            remkewltext,
            remtopic,
            roominfo,
            roomsearch,
            sharefiles,
            shout,
            stats,
            stealth,
            trace,
            translate,
            unban,
            unecho,
            unkiddy,
            unlink,
            unlower,
            unmuzzle,
            unpaint,
            untranslate,
            urban,
            urltag,
            vspy,
            whois,
            whowas,
            wiki
        }
    }
}
