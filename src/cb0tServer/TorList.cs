/*
 * Holds the addresses of Tor exit relays, fetched from the Tor Project's list on a background
 * thread that Update starts. IsExit checks an address against the last completed fetch, and the
 * list stays empty until one succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace cb0tServer
{
    internal class TorList
    {
        private List<IPAddress> exits = new List<IPAddress>();
        Thread thread;

        public bool IsExit(IPAddress ip)
        {
            return this.exits.Contains(ip);
        }

        public void Update()
        {
            thread = new Thread(Work);
            thread.Start();
        }

        void Work()
        {
            try
            {
                StreamReader reader = new StreamReader(
                    WebRequest.Create("http://check.torproject.org/exit-addresses").GetResponse().GetResponseStream()
                    );

                List<IPAddress> found = new List<IPAddress>();
                IPAddress ip;

                // lines: ExitAddress <ip> <date> <time>
                while (!reader.EndOfStream)
                {
                    string[] words = reader.ReadLine().Split(' ');

                    if (words.Length > 1 && words[0] == "ExitAddress" && IPAddress.TryParse(words[1], out ip))
                        found.Add(ip);
                }
                reader.Close();

                // The list is built aside and swapped in only after the whole response is read, so
                // IsExit sees either the old list or the complete new one.
                this.exits = found;
            }
            catch
            {
                // no internet: the last list is kept
            }
        }
    }
}
