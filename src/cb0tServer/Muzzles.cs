/*
 * Tracks muzzled users as timestamped BanItem records, rewrites data/muzzles.xml after each change
 * and lifts muzzles after a set number of minutes. The list and each user's muzzled flag are
 * separate, so callers set the flag themselves, and CheckTimeouts clears the flag for users whose
 * record expired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using sb0t_winGUI;

namespace cb0tServer
{
    /// <summary>
    /// Muzzled users, matched by address or guid and written to data/muzzles.xml on each change.
    /// Work() clears the list when the room starts.
    /// </summary>
    internal static class Muzzles
    {
        /// <summary>
        /// Serializes SaveMuzzles' file writes only; list operations run without it.
        /// </summary>
        static Mutex mutex = new Mutex();
        static List<BanItem> muzzled_users = new List<BanItem>();

        public static void AddMuzzle(UserObject userobj)
        {
            // A user who already matches a record is not added twice, and the file is not
            // rewritten.
            if (IsMuzzled(userobj)) return;

            muzzled_users.Add(new BanItem(userobj));
            SaveMuzzles();
        }

        public static bool RemoveMuzzle(UserObject userobj)
        {
            // When nothing is removed there is no file write and the result is false.
            if (muzzled_users.RemoveAll(x => x.Matches(userobj)) == 0)
                return false;

            SaveMuzzles();
            return true;
        }

        public static bool IsMuzzled(UserObject userobj)
        {
            return muzzled_users.Exists(x => x.Matches(userobj));
        }

        public static void ClearMuzzles()
        {
            muzzled_users.Clear();
            SaveMuzzles();
        }

        // lifts muzzles older than Settings.mtimeout minutes
        public static void CheckTimeouts()
        {
            DateTime limit = DateTime.Now.AddMinutes(-Settings.mtimeout);

            // A timeout of zero or less disables expiry, and the || short-circuits so no records
            // are removed then. Example: a timeout of 30 at 12:00 gives a limit of 11:30, so a
            // muzzle set at 11:20 is lifted.
            if (Settings.mtimeout <= 0 || muzzled_users.RemoveAll(x => x.time < limit) == 0)
                return;

            SaveMuzzles();

            // Flags are cleared only for users that no remaining record matches, so a user still
            // covered by another record stays muzzled.
            foreach (UserObject userobj in UserPool.Users)
                if (userobj.IsSet() && userobj.muzzled && !IsMuzzled(userobj))
                    userobj.muzzled = false;
        }

        static void SaveMuzzles()
        {
            mutex.WaitOne();

            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                XmlWriter writer = XmlWriter.Create(RunOnceFileUpdater.sbotpath + "data/muzzles.xml", settings);
                writer.WriteStartDocument();
                writer.WriteStartElement("muzzles");

                foreach (BanItem item in muzzled_users)
                {
                    writer.WriteStartElement("muzzle");
                    // Name as Base64 of UTF-8, address and guid as Base64 of their raw bytes, and
                    // time as DateTime ticks.
                    writer.WriteElementString("name", Convert.ToBase64String(Encoding.UTF8.GetBytes(item.name)));
                    writer.WriteElementString("ip", Convert.ToBase64String(item.ip.GetAddressBytes()));
                    writer.WriteElementString("guid", Convert.ToBase64String(item.guid.ToByteArray()));
                    writer.WriteElementString("time", item.time.Ticks.ToString());
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
            catch { }

            mutex.ReleaseMutex();
        }
    }
}
