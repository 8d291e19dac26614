/*
 * Looks up a query on a dictionary web page on a background thread and announces up to four
 * definitions to one virtual room. Query stores the room and query in fields, sets busy and starts
 * a thread running Work, which reads those fields. Work reads the page line by line, stops at the
 * first line holding definition markers, and cuts out each definition up to its closing div. It
 * strips tags, decodes entities, numbers the entries with alternating colour codes and broadcasts
 * them, or announces that nothing was found. Work clears busy when it finishes, on success or
 * failure, so the next Query can start.
 */
using System;
using System.Collections.Generic;
using System.IO; // stream
using System.Net; // webrequest
using System.Threading; // using threads

namespace cb0tServer
{
    class DictionaryDefinition
    {
        string query = string.Empty;
        System.Threading.Thread thread;
        bool busy = false;
        ushort vroom;
        /// <summary>
        /// Only one lookup runs per instance, and busy is the guard between calls.
        /// </summary>
        public void Query(ushort vroom, string query)
        {
            if (busy)
            {
                // A call made while busy does not queue; the room is told to retry and the query
                // is dropped.
                UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("wait a few seconds and then try again"));
                return;
            }
            this.vroom = vroom;
            this.query = query;
            busy = true;
            thread = new Thread(Work);
            thread.Start();
            return;
        }
     


        /// <summary>
        /// Only these five entities are decoded. Any other entity passes through unchanged.
        /// </summary>
        internal static string removeEntities(string str) { 
            string s = str;
            s = s.Replace("&quot;", "\"");
            s = s.Replace("&#160;", " ");
            s = s.Replace("&lt;", "<");
            s = s.Replace("&gt;", ">");
            // Decoding "&amp;" last means "&amp;lt;" becomes the literal "&lt;" rather than "<".
            s = s.Replace("&amp;", "&");
            return s;
        }

        internal static string removeHtml(string unfiltered)
        {
            string s = unfiltered;
            // Each pass cuts from the first "<" through the first ">", so "a<b>c" becomes "ac".
            // The loop ends when either bracket is gone or the first ">" comes before the first
            // "<", so "x>y<z" is returned unchanged.
            while (s.IndexOf("<") > -1 && s.IndexOf(">") > -1 && s.IndexOf("<") < s.IndexOf(">"))
                s = s.Substring(0, s.IndexOf("<")) + s.Substring(s.IndexOf(">") + 1);
            return s;
        }
        void Work()
        {
            busy = true;
            StreamReader reader = null;

            try
            {
                // create a stream reader to read the contents of the web url
                reader = new StreamReader(
                    WebRequest.Create("http://www.thefreedictionary.com/" + Uri.EscapeDataString(query)).GetResponse().GetResponseStream() // reade form this source
                    );

                List<string> dicEntries = new List<string>();

                // read line by line
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();    // read a single line
                    // This count restarts for each line read, but only one matching line is ever
                    // processed, because both branches below leave the read loop.
                    int linecount = 0;
                    if (line.IndexOf("Word not found in the Dictionary") > -1)
                    {
                        dicEntries.Clear(); // no entries
                        break;
                    }

                    if (line.IndexOf("class=\"ds-list\">") > -1)
                    {
                        // keep searching for "Ds-list" and append the string to the dicEntries list
                        while (line.IndexOf("class=\"ds-list\">") > -1)
                        {
                            // The skip of 16 is the length of the marker class="ds-list">, so line
                            // now starts at the definition text.
                            line = line.Substring(line.IndexOf("class=\"ds-list\">") + 16);
                            int end = line.IndexOf("</div>");
                            // Without a closing div on the same line, the definition cannot be cut
                            // out, so scanning this line stops.
                            if (end == -1)
                                break;
                            string txt = line.Substring(0, end);
                            // Tags are stripped before entities are decoded, so an encoded "&lt;"
                            // in the text is not mistaken for a tag.
                            txt = removeEntities(removeHtml(txt));
                            // This drops a one-character label such as "a. ". For example, "a. to
                            // run" becomes " to run", keeping the leading space.
                            if (txt.Length > 0 && txt.Substring(1).StartsWith(". "))
                                txt = txt.Substring(txt.IndexOf(". ") + 1);

                            if (txt.Length > 0)
                            {
                                dicEntries.Add(txt);
                                // The post-increment compares 0, 1, 2 and 3 on the first to fourth
                                // adds, so the check first passes on the fourth entry.
                                if (linecount++ > 2)
                                    break; // stop adding after 4 entries
                            }
                        }
                        // The read loop is left after the first line with list markers, so later
                        // lines of the page are never read.
                        break;
                    }
                    else if (line.IndexOf("class=\"ds-single\">") > -1)
                    {
                        // keep searching for "Ds-single" and append the string to the dicEntries list
                        while (line.IndexOf("class=\"ds-single\">") > -1)
                        {
                            // The skip of 18 is the length of the marker class="ds-single">.
                            line = line.Substring(line.IndexOf("class=\"ds-single\">") + 18);
                            int end = line.IndexOf("</div>");
                            if (end == -1)
                                break;
                            string txt = line.Substring(0, end);
                            txt = removeEntities(removeHtml(txt));
                            if (txt.Length > 0 && txt.Substring(1).StartsWith(". "))
                                txt = txt.Substring(txt.IndexOf(". ") + 1);

                            if (txt.Length > 0)
                            {
                                dicEntries.Add(txt);
                                if (linecount++ > 2)
                                    break; // stop adding after 4 entries 
                            }
                        }
                        break;
                    }
                }
                reader.Close();

                // see if we have any dictionary entries after parsing
                if (dicEntries.Count == 0)
                {
                    // This is reached when the not-found text was seen or when no line had markers
                    // that produced text.
                    UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("Unable to find a dictionary definition for " + query + "!"));
                }
                else
                {
                    UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("\a\u000310Dictionary Definition for: \u000314" + query));
                    UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket(" "));
                    bool alt = true;

                    for (int i = 0; i < dicEntries.Count; i++)
                    {
                        // alternate the colour of each line
                        UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket((alt ? "\u000306" : "\u000303") + (i + 1) + ". " + dicEntries[i]));
                        alt = !alt;
                        // A blank announcement separates entries, but none follows the last one.
                        if (i < dicEntries.Count - 1)
                            UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket(""));
                    }
                }

            }
            catch
            {
                // no internet or our api failed
                if (reader != null) reader.Close();
                // Any failure, including a network error or a bad substring, gives the same
                // message as an empty result.
                UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("Unable to find a dictionary definition for " + query + "!"));
            }
            // This runs after the catch as well, because the catch does not rethrow.
            busy = false;
        }
    }
}
