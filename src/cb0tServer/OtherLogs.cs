/*
 * Appends timestamped lines to two text logs in the program's base folder; each line starts with
 * the local short date and long time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using sb0t_winGUI;

namespace cb0tServer
{
    /// <summary>
    /// The channel-list cache log (cachelog.txt) and the chat log (chatlog.txt) beside the admin log.
    /// </summary>
    internal static class OtherLogs
    {
        public static void WriteCacheLog(string text)
        {
            Write("cachelog.txt", text);
        }

        public static void WriteChatLog(string text)
        {
            Write("chatlog.txt", text);
        }

        static void Write(string file, string text)
        {
            try
            {
                DateTime now = DateTime.Now;
                // AppendAllText creates the file when it is absent; any IO error is swallowed so a
                // failed write does not reach the caller.
                File.AppendAllText(RunOnceFileUpdater.sbotpath + file, now.ToShortDateString() + " " + now.ToLongTimeString() + " " + text + Environment.NewLine);
            }
            catch { }
        }
    }
}
