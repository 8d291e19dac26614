using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace cb0tServer
{
    internal class TorList
    {
        List<IPAddress> list = new List<IPAddress>();
        Thread thread;

        public void Update()
        {
            thread = new Thread(Work);
            thread.Start();
        }

        public bool IsListed(IPAddress ip)
        {
            return list.Contains(ip);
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

                list = found;
            }
            catch
            {
                // no internet: the last list is kept
            }
        }
    }
}
