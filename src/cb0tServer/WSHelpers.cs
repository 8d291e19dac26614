/*
 * Builds HTTP responses for the built-in web server from files under the program's web folder.
 * ProcessReceivedLine keeps the method and path from the first request line and returns true on
 * the empty line that ends the headers. PopulateOutboundPackets maps a GET path to a file and
 * stores the complete response, header and body, in client.response for
 * WebClientObject.SendPacket.
 */
using System;
using System.IO;
using System.Text;
using sb0t_winGUI;

namespace cb0tServer
{
    internal static class WSHelpers
    {
        public static bool PopulateOutboundPackets(WebClientObject client)
        {
            if (client.method != "GET" || client.path == null || !client.path.StartsWith("/"))
                return false;

            string folder = Path.GetFullPath(RunOnceFileUpdater.sbotpath + "web/");
            // The query string is dropped, and a trailing slash serves index.html, so "/docs/?x=1"
            // maps to docs/index.html.
            string path = client.path.Split('?')[0];

            if (path.EndsWith("/"))
                path += "index.html";

            try
            {
                // Unescaping happens before GetFullPath resolves "..", so the StartsWith check
                // tests the final location and rejects any path outside the folder.
                path = Path.GetFullPath(folder + Uri.UnescapeDataString(path.Substring(1)));

                if (!path.StartsWith(folder))
                    return false;

                // A missing file still gives true with a 404 response. False means a refused
                // request or an exception while resolving or reading.
                if (File.Exists(path))
                    client.response = Response("200 OK", ContentType(path), File.ReadAllBytes(path));
                else
                    client.response = Response("404 Not Found", "text/html", Encoding.UTF8.GetBytes("<html><body>404 Not Found</body></html>"));
            }
            catch
            {
                return false;
            }

            return true;
        }

        public static bool ProcessReceivedLine(WebClientObject client, byte[] line)
        {
            if (line.Length == 0)
                return true;

            if (client.method == null) // the request line; the headers after it are not needed
            {
                string[] parts = Encoding.UTF8.GetString(line).Split(' ');
                client.method = parts[0];

                if (parts.Length > 1)
                    client.path = parts[1];
            }

            return false;
        }

        private static string ContentType(string path)
        {
            // Extensions match ignoring case, and any other extension gets
            // application/octet-stream.
            switch (Path.GetExtension(path).ToLower())
            {
                case ".html":
                case ".htm": return "text/html";
                case ".txt": return "text/plain";
                case ".css": return "text/css";
                case ".js": return "application/javascript";
                case ".png": return "image/png";
                case ".jpg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".ico": return "image/x-icon";
                default: return "application/octet-stream";
            }
        }

        private static byte[] Response(string status, string type, byte[] body)
        {
            byte[] head = Encoding.UTF8.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type +
                "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            byte[] result = new byte[head.Length + body.Length];
            head.CopyTo(result, 0);
            body.CopyTo(result, head.Length);
            return result;
        }
    }
}
