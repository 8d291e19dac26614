// Stands in for the web services the room asks over http (reached through http_proxy): the geo
// lookup (ISPTrace), thefreedictionary.com (DictionaryDefinition), Google translate (Translator),
// urbandictionary.com (UrbanDictionary), en.wikipedia.org (Wikipedia), the Tor exit list (TorList)
// and the server list of the channel list. Answers come from the files in data/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace stubs
{
    class Program
    {
        static string data = AppDomain.CurrentDomain.BaseDirectory + "data/";

        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.1"), int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)).Start();
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string[] request = reader.ReadLine().Split(' ');
                string host = null;
                string line;
                while ((line = reader.ReadLine()) != null && line.Length > 0)
                    if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                        host = line.Substring(5).Trim();

                Uri uri = new Uri(request[1].StartsWith("/") ? "http://" + host + request[1] : request[1]);
                string answer = Answer(uri.Host, Uri.UnescapeDataString(uri.AbsolutePath), Query(uri.Query));
                byte[] body = Encoding.UTF8.GetBytes(answer ?? "not found");
                byte[] head = Encoding.ASCII.GetBytes((answer == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK") + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " +
                    body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
            catch { }
            client.Close();
        }

        static Dictionary<string, string> Query(string query)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string pair in query.TrimStart('?').Split('&'))
                if (pair.IndexOf('=') > -1)
                    result[pair.Substring(0, pair.IndexOf('='))] = Uri.UnescapeDataString(pair.Substring(pair.IndexOf('=') + 1).Replace('+', ' '));
            return result;
        }

        static string Answer(string host, string path, Dictionary<string, string> query)
        {
            string[] found;
            switch (host + path)
            {
                case "geo.example/geo/":
                    found = Find("geo.txt", query["q"]);
                    return found == null ? "" : String.Join("\n", found);

                case "www.google.com/translate_t":
                    List<string> words = new List<string>();
                    // Unlike Google Translate, which translates whole sentences, this stub maps
                    // each space-separated word on its own and returns unknown words unchanged.
                    foreach (string word in query["text"].Split(' '))
                    {
                        found = Find("translations.txt", query["langpair"] + "|" + word);
                        words.Add(found == null ? word : found[0]);
                    }
                    return "<html><body>\n<div id=result_box dir=\"ltr\">" + String.Join(" ", words) + "</div>\n</body></html>";

                case "www.urbandictionary.com/define.php":
                    found = Find("urban.txt", query["term"]);
                    if (found == null)
                        return "<html><body>\n<div class=\"no-results\">Sorry, we couldn't find: " + query["term"] + "</div>\n</body></html>";
                    return "<html><body>\n<div class=\"meaning\">" + String.Join("</div>\n<div class=\"meaning\">", found) + "</div>\n</body></html>";

                case "check.torproject.org/exit-addresses":
                    return String.Join("\n", Lines("exit-addresses.txt")) + "\n";

                case "serverlist.example/servers.txt":
                    return String.Join("\n", Lines("servers.txt")) + "\n";
            }

            if (host == "www.thefreedictionary.com")
            {
                found = Find("dictionary.txt", path.Substring(1));
                if (found == null)
                    return "<html><body>\n<p>Word not found in the Dictionary and Encyclopedia.</p>\n</body></html>";
                string divs = "";
                for (int i = 0; i < found.Length; i++)
                    divs += "<div class=\"ds-list\"><b>" + (i + 1) + ".</b> " + found[i] + "</div>";
                return "<html><body>\n<section>" + divs + "</section>\n</body></html>";
            }

            if (host == "en.wikipedia.org" && path.StartsWith("/wiki/"))
            {
                // Find matches keys ignoring case, so any capitalisation of a title finds the
                // article, whereas real Wikipedia titles are case-sensitive after the first
                // letter.
                found = Find("wiki.txt", path.Substring(6).Replace('_', ' '));
                if (found == null)
                    return "<html><body>\n<div class=\"noarticletext\">Wikipedia does not have an article with this exact name.</div>\n</body></html>";
                return "<html><body>\n<h1>" + path.Substring(6).Replace('_', ' ') + "</h1>\n<p>" + found[0] + "</p>\n</body></html>";
            }

            return null;
        }

        // The fields after the key on the line "key|field|field...", or null when no line has the key.
        static string[] Find(string file, string key)
        {
            foreach (string line in Lines(file))
                if (line.StartsWith(key + "|", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(key.Length + 1).Split('|');
            return null;
        }

        static List<string> Lines(string file)
        {
            List<string> lines = new List<string>();
            foreach (string line in File.ReadAllLines(data + file))
                if (!line.StartsWith("#"))
                    lines.Add(line);
            return lines;
        }
    }
}
