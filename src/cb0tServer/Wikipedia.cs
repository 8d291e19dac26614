/*
 * Fetches an English Wikipedia article on a background thread and announces its first paragraph to
 * one virtual room through UserPool. Query saves the room and term in fields and starts Work.
 * While the busy flag is set, a new query gets a wait message instead. Work sets and clears that
 * flag and strips HTML with DictionaryDefinition.
 */
using System;
using System.Collections.Generic;
using System.IO; // stream
using System.Net; // webrequest
using System.Threading; // using threads

namespace cb0tServer
{
    class Wikipedia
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
                // Spaces become underscores before escaping, so "new york" requests
                // /wiki/new_york.
                StreamReader reader = new StreamReader(
                    WebRequest.Create("http://en.wikipedia.org/wiki/" + Uri.EscapeDataString(query.Replace(' ', '_'))).GetResponse().GetResponseStream()
                    );

                string txt = string.Empty;

                // the article's first paragraph is the first line starting with <p>
                while (!reader.EndOfStream && txt.Length == 0)
                {
                    string line = reader.ReadLine();

                    // Only a line that begins exactly with <p> counts. If its text is empty after
                    // stripping, txt stays empty and the loop keeps reading.
                    if (line.StartsWith("<p>"))
                        txt = DictionaryDefinition.removeEntities(DictionaryDefinition.removeHtml(line)).Trim();
                }
                reader.Close();

                if (txt.Length == 0)
                {
                    UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("Unable to find a wikipedia article for " + query + "!"));
                }
                else
                {
                    UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("\a\u000310Wikipedia Article for: \u000314" + query));
                    UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket(" "));
                    UserPool.Broadcast(vroom, ServerOutboundPackets.AnnoucePacket("\u000306" + txt));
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
