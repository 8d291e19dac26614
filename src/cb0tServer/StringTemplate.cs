/*
 * Loads the numbered text lines of template.txt from the data folder into a dictionary that
 * GetString reads by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Ares.CommonObjects;
using Ares.PacketHandlers;

namespace cb0tServer
{
    /// <summary>
    /// Strings fetched by number from data/template.txt, one "id=text" a line.
    /// </summary>
    internal static class StringTemplate
    {
        static Dictionary<int, string> strings = new Dictionary<int, string>();

        public static string GetString(int id)
        {
            string text;
            // An unknown id gives an empty string, not null. So does every id when loading failed,
            // because the catch leaves the cleared table empty.
            return strings.TryGetValue(id, out text) ? text : "";
        }

        public static void LoadTemplate()
        {
            strings.Clear();

            try
            {
                foreach (string line in File.ReadAllLines(Helpers.DataFile("template.txt")))
                {
                    int eq = line.IndexOf('=');
                    int id;

                    // eq > 0 skips lines with no '=' or an empty id. Text after the first '=' is
                    // kept whole, so "3=a=b" stores "a=b", and a repeated id keeps its last line.
                    if (eq > 0 && int.TryParse(line.Substring(0, eq), out id))
                        strings[id] = line.Substring(eq + 1);
                }
            }
            catch { }
        }
    }
}
