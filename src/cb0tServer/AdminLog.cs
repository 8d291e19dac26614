/*
 * Appends timestamped lines to text files under the sbot path. One overload also forwards each
 * line as a private message to users who qualify. Every write opens the file, writes one line,
 * flushes and closes it, and any exception during the file write is swallowed. Init writes a
 * header line to adminlog.txt, but only when that file does not exist yet.
 */
using System;
using System.IO;
using Ares;
using Ares.CommonObjects;
using sb0t_winGUI;

namespace cb0tServer
{
    class AdminLog
    {
        /// <summary>
        /// Writes one line, made of the timestamp, the user's name and their physical IP text, to
        /// data/blacklistlog.txt.
        /// </summary>
        public static void ReportProxy(UserObject userobj)
        {
            try
            {
                StreamWriter sw;

                if (!File.Exists(RunOnceFileUpdater.sbotpath + "data/blacklistlog.txt"))
                {
                    sw = File.CreateText(RunOnceFileUpdater.sbotpath + "data/blacklistlog.txt");
                }
                else
                {
                    sw = File.AppendText(RunOnceFileUpdater.sbotpath + "data/blacklistlog.txt");
                }

                string text = Timestamp() + " " + userobj.name + " " + userobj.physical_ip.ToString();

                sw.WriteLine(text);
                sw.Flush();
                sw.Close();
            }
            catch { }

        }

        /// <summary>
        /// Writes text to the log file and sends it to all admins receiving logs
        /// </summary>
        public static void WriteLine(string text)
        {
            // The timestamp is built once, before the file write, so the file line and the
            // forwarded message carry the same stamp.
            string full_text = Timestamp() + " " + text;

            try
            {
                StreamWriter sw;

                if (!File.Exists(RunOnceFileUpdater.sbotpath + "adminlog.txt"))
                {
                    sw = File.CreateText(RunOnceFileUpdater.sbotpath + "adminlog.txt");
                }
                else
                {
                    sw = File.AppendText(RunOnceFileUpdater.sbotpath + "adminlog.txt");
                }

                sw.WriteLine(full_text);
                sw.Flush();
                sw.Close();
            }
            catch { }

            // to admins:

            // get the log level first
            byte log_level = CommandLevels.GetLevel(CommandLevels.LevelCodes.logsend);

            // A slot receives the message only if it passes every check in turn: it is set, logged
            // in, admin or host, has logsend on, and its level is at least log_level. For example,
            // with log_level 2, a logged-in admin at level 1 is skipped.
            foreach (UserObject userobj in UserPool.Users)
            {
                // check if empty first
                if (!userobj.IsSet())
                {
                    continue;
                }

                // then we want admins, are they?
                if (!userobj.logged_in)
                {
                    continue;
                }

                // and on the system, as "admin", can't use flags
                if (!(userobj.admin || userobj.host))
                {
                    continue;
                }

                // check if user is currently getting logs
                if (!userobj.logsend)
                {
                    continue;
                }

                // check level now
                if (userobj.level < log_level)
                {
                    continue;
                }

                // The message is sent as a PM from the room bot name with a "LOG: " prefix, for
                // example "LOG: 01/02/2024 10:00:00 text".
                userobj.SendOutboundPacket(ServerOutboundPackets.PMPacket(CoreSettings.room_bot, "LOG: " + full_text));
            }
        }

        /// <summary>
        /// Just writes to file without sending to admins
        /// </summary>
        public static void WriteLine(string text, bool log_only)
        {
            // Writes the same file line as WriteLine(text) but does not forward it. The log_only
            // argument is never read, so choosing this overload is what suppresses forwarding.
            try
            {
                StreamWriter sw;

                if (!File.Exists(RunOnceFileUpdater.sbotpath + "adminlog.txt"))
                {
                    sw = File.CreateText(RunOnceFileUpdater.sbotpath + "adminlog.txt");
                }
                else
                {
                    sw = File.AppendText(RunOnceFileUpdater.sbotpath + "adminlog.txt");
                }

                string full_text = Timestamp() + " " + text;

                sw.WriteLine(full_text);
                sw.Flush();
                sw.Close();
            }
            catch { }

        }

        public static void Init()
        {
            try
            {
                // An existing adminlog.txt is left untouched, so calling this again does not add a
                // second header.
                if (!File.Exists(RunOnceFileUpdater.sbotpath + "adminlog.txt"))
                {
                    StreamWriter sw;
                    sw = File.CreateText(RunOnceFileUpdater.sbotpath + "adminlog.txt");
                    sw.WriteLine(Timestamp() + " sb0t admin log");
                    sw.Flush();
                    sw.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses local time formatted by the current culture's short date and long time patterns, so
        /// the stamp format varies by machine.
        /// </summary>
        private static string Timestamp()
        {
            DateTime now = DateTime.Now;

            return now.ToShortDateString() + " " + now.ToLongTimeString();
        }
    }
}
