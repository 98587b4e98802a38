/*
 * Stand-in for the web hosts the program reads over http:// (togetter, twipple, twitpic, photozou,
 * pixiv, tumblr, favotter, URL shorteners, image hosts): those sites cannot be reached here. It is
 * an HTTP/1.1 proxy on 127.0.0.1 (Mono sends every http:// request to the server named by the
 * http_proxy variable) that answers GET, HEAD and POST for any host from a folder of pages:
 *
 *   http://{host}/{path}?{query}  ->  {root}/{host}/{path}%3F{query}
 *
 * The path is taken as sent (still URL-encoded), each '/' of the path is a folder; the '?' before
 * the query is written %3F and any '/' inside the query %2F. A path ending in '/' or naming a
 * folder answers its index.html. When the page is missing but "{page}.redirect" exists, its first
 * line "STATUS LOCATION" (e.g. "301 http://example.com/") is answered as a redirect. Anything else
 * is 404. POST bodies are read and ignored; CONNECT (https) is refused with 501. The Content-Type
 * comes from the extension. One line per request is printed: method, URL, status.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WebStub
{
    public class WebStubServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string root;
        private Thread thread;

        public WebStubServer(int port, string root)
        {
            this.root = Path.GetFullPath(root);
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>The port listened on (useful when 0 was asked for).</summary>
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public string Root { get { return root; } }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Accept) { IsBackground = true, Name = "WebStub" };
            thread.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>The file a URL is answered from (see the rule at the top).</summary>
        public static string GetPagePath(string root, Uri uri)
        {
            string path = uri.AbsolutePath;
            if (path.EndsWith("/"))
                path += "index.html";
            if (uri.Query.Length > 1)
                path += "%3F" + uri.Query.Substring(1).Replace("/", "%2F");
            return Path.Combine(root, uri.Host.ToLowerInvariant(), path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(state => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    stream.ReadTimeout = 10000;
                    string[] request = ReadLine(stream).Split(' ');
                    string host = null, line;
                    int length = 0;
                    while ((line = ReadLine(stream)) != string.Empty)
                    {
                        int colon = line.IndexOf(':');
                        string name = colon < 0 ? line : line.Substring(0, colon).Trim();
                        string value = colon < 0 ? "" : line.Substring(colon + 1).Trim();
                        if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                            length = int.Parse(value);
                        else if (name.Equals("Host", StringComparison.OrdinalIgnoreCase))
                            host = value;
                    }
                    var buffer = new byte[4096];
                    for (int read; length > 0 && (read = stream.Read(buffer, 0, Math.Min(length, buffer.Length))) > 0; )
                        length -= read;

                    string method = request[0];
                    string url = request.Length < 2 ? "" : request[1];
                    if (url.StartsWith("/") && host != null)
                        url = "http://" + host + url;
                    Respond(stream, method, url);
                }
            }
            catch (Exception)
            {
                // a client that went away
            }
        }

        private void Respond(Stream stream, string method, string url)
        {
            int status = 404;
            string location = null, type = "text/plain";
            byte[] body = null;
            Uri uri;
            if (method != "GET" && method != "HEAD" && method != "POST")
                status = 501;
            else if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttp)
            {
                string file = GetPagePath(root, uri);
                if (Directory.Exists(file))
                    file = Path.Combine(file, "index.html");
                if (!Path.GetFullPath(file).StartsWith(root))
                    status = 404;
                else if (File.Exists(file))
                {
                    status = 200;
                    body = File.ReadAllBytes(file);
                    type = GetContentType(file);
                }
                else if (File.Exists(file + ".redirect"))
                {
                    string[] redirect = File.ReadAllLines(file + ".redirect")[0].Trim().Split(new[] { ' ' }, 2);
                    status = int.Parse(redirect[0]);
                    location = redirect[1].Trim();
                }
            }
            if (body == null)
                body = Encoding.UTF8.GetBytes(string.Format("{0} {1}\n", status, url));

            var header = new StringBuilder();
            header.AppendFormat("HTTP/1.1 {0} {1}\r\n", status, GetReason(status));
            header.AppendFormat("Content-Type: {0}\r\n", type);
            header.AppendFormat("Content-Length: {0}\r\n", body.Length);
            if (location != null)
                header.AppendFormat("Location: {0}\r\n", location);
            header.Append("Connection: close\r\nProxy-Connection: close\r\n\r\n");
            byte[] bytes = Encoding.ASCII.GetBytes(header.ToString());
            stream.Write(bytes, 0, bytes.Length);
            if (method != "HEAD")
                stream.Write(body, 0, body.Length);
            stream.Flush();
            Console.WriteLine("{0} {1} {2}", method, url, status);
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int c;
            while ((c = stream.ReadByte()) >= 0 && c != '\n')
            {
                if (c != '\r')
                    line.Append((char)c);
            }
            return line.ToString();
        }

        private static string GetContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".html": case ".htm": return "text/html; charset=utf-8";
                case ".xml": return "text/xml; charset=utf-8";
                case ".txt": case ".csv": return "text/plain; charset=utf-8";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                default: return "application/octet-stream";
            }
        }

        private static string GetReason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 301: return "Moved Permanently";
                case 302: return "Found";
                case 303: return "See Other";
                case 307: return "Temporary Redirect";
                case 404: return "Not Found";
                case 501: return "Not Implemented";
                default: return "Status";
            }
        }
    }
}
