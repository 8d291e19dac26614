using System;
using System.IO;

namespace sb0t_winGUI
{
    internal static class RunOnceFileUpdater
    {
        /// <summary>
        /// The program's own folder, ending in a slash: files live under it as "data/name.xml".
        /// </summary>
        public static string sbotpath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + "/";
    }
}
