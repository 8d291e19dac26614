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
        public static byte GetLevel(CommandLevels.LevelCodes code) { return 0; }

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
