/*
 * Looks up a term on urbandictionary.com on a background thread and announces up to four
 * definitions to one virtual room through UserPool. Query stores the room and term in fields and
 * starts Work. While busy is set, a new query gets a wait message instead. Work scans the HTML
 * line by line and strips tags and entities with DictionaryDefinition.
 */
using System;
using System.Collections.Generic;
using System.IO; // stream
using System.Net; // webrequest
using System.Threading; // using threads

namespace cb0tServer
{
    class UrbanDictionary
    {
        string query = string.Empty;
        System.Threading.Thread thread;
        bool busy = false;
        ushort vroom;
        public void Query(ushort vroom, string query)
        {
            if (busy)
            {
                UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("wait a few seconds and then try again"));
                return;
            }
            this.vroom = vroom;
            // Work reads vroom and query from these fields, so both must be set before the thread
            // starts.
            this.query = query;
            thread = new Thread(Work);
            thread.Start();
            return;
        }

        void Work()
        {
            busy = true;

            try
            {
                StreamReader reader = new StreamReader(
                    WebRequest.Create("http://www.urbandictionary.com/define.php?term=" + Uri.EscapeDataString(query)).GetResponse().GetResponseStream()
                    );

                List<string> entries = new List<string>();

                // each meaning is one line: <div class="meaning">text</div>
                while (!reader.EndOfStream && entries.Count < 4)
                {
                    string line = reader.ReadLine();

                    // Only lines with the meaning marker count. A line whose text is empty after
                    // stripping is skipped and does not use one of the four slots.
                    if (line.IndexOf("class=\"meaning\">") > -1)
                    {
                        string txt = DictionaryDefinition.removeEntities(DictionaryDefinition.removeHtml(line)).Trim();

                        if (txt.Length > 0)
                            entries.Add(txt);
                    }
                }
                reader.Close();

                if (entries.Count == 0)
                {
                    UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("Unable to find an urban dictionary definition for " + query + "!"));
                }
                else
                {
                    UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("\a\u000310Urban Dictionary Definition for: \u000314" + query));
                    UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket(" "));
                    // loop flips after each entry, so entries 1 and 3 take the first colour prefix
                    // and entries 2 and 4 the second.
                    bool loop = true;

                    for (int i = 0; i < entries.Count; i++)
                    {
                        UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket((loop ? "\u000306" : "\u000303") + (i + 1) + ". " + entries[i]));
                        loop = !loop;
                        // An empty announce separates entries but is not sent after the last one.
                        if (i < entries.Count - 1)
                            UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket(""));
                    }
                }

            }
            catch
            {
                // no internet or our api failed
            }
            // This line runs after success and after a swallowed failure alike, so a failed
            // request does not leave later queries refused.
            busy = false;
        }
    }
}
