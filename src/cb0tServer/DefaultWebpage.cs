/*
 * Makes sure the room's web folder exists and holds a starting index.html, writing the built-in
 * page only when no index is there yet.
 */
using System;
using System.IO;
using sb0t_winGUI;

namespace cb0tServer
{
    internal static class DefaultWebpage
    {
        private const string page = "<!DOCTYPE html>\r\n<html>\r\n<head><title>Chat room</title></head>\r\n<body>\r\n" +
            "<h1>Chat room</h1>\r\n<p>This room's web server is running. Put your own pages in its web folder.</p>\r\n" +
            "</body>\r\n</html>\r\n";

        public static void Check()
        {
            try
            {
                Directory.CreateDirectory(RunOnceFileUpdater.sbotpath + "web");

                // An existing index.html is never overwritten, so pages already in the folder
                // survive every start; any IO failure is swallowed and the room runs on without
                // the page.
                if (!File.Exists(RunOnceFileUpdater.sbotpath + "web/index.html"))
                    File.WriteAllText(RunOnceFileUpdater.sbotpath + "web/index.html", page);
            }
            catch { }
        }
    }
}
