// Stands in for the company's backend (not available here): a small HTTP/1.1 host on a loopback TcpListener
// (one request per connection), so it answers whatever host name the client used.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Talvomex.Server
{
    public class HttpRequest
    {
        public string Method;
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Host;
        public byte[] Body = new byte[0];
    }

    public class HttpReply
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8";
        public byte[] Body = new byte[0];
    }

    public class HttpHost
    {
        private readonly TcpListener listener;
        private readonly Func<HttpRequest, HttpReply> handler;

        public HttpHost(int port, Func<HttpRequest, HttpReply> handler)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.handler = handler;
        }

        public void Start()
        {
            listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            listener.Stop();
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var request = Read(stream);
                    if (request == null)
                    {
                        return;
                    }
                    HttpReply reply;
                    try
                    {
                        reply = handler(request);
                    }
                    catch (Exception e)
                    {
                        reply = new HttpReply { Status = 500, ContentType = "text/plain", Body = Encoding.UTF8.GetBytes(e.Message) };
                    }
                    var head = string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n",
                        reply.Status, reply.Status == 200 ? "OK" : "Error", reply.ContentType, reply.Body.Length);
                    var bytes = Encoding.ASCII.GetBytes(head);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Write(reply.Body, 0, reply.Body.Length);
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private static HttpRequest Read(NetworkStream stream)
        {
            var buffer = new List<byte>();
            var one = new byte[1];
            // Headers end at the first empty line.
            while (buffer.Count < 4 || !(buffer[buffer.Count - 4] == 13 && buffer[buffer.Count - 3] == 10 && buffer[buffer.Count - 2] == 13 && buffer[buffer.Count - 1] == 10))
            {
                if (stream.Read(one, 0, 1) == 0)
                {
                    return null;
                }
                buffer.Add(one[0]);
            }
            var lines = Encoding.UTF8.GetString(buffer.ToArray()).Split("\r\n");
            var first = lines[0].Split(' ');
            var request = new HttpRequest { Method = first[0] };
            var target = first[1];
            var q = target.IndexOf('?');
            request.Path = Uri.UnescapeDataString((q < 0 ? target : target.Substring(0, q)).Trim('/'));
            if (q >= 0)
            {
                foreach (var pair in target.Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split('=', 2);
                    request.Query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
                }
            }
            foreach (var line in lines.Skip(1).Where(l => l.Contains(':')))
            {
                var i = line.IndexOf(':');
                request.Headers[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            request.Host = request.Headers.TryGetValue("Host", out var host) ? host.Split(':')[0] : "localhost";
            if (request.Headers.TryGetValue("Content-Length", out var length) && int.Parse(length) > 0)
            {
                if (request.Headers.TryGetValue("Expect", out var expect) && expect.Contains("100-continue"))
                {
                    var go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                    stream.Write(go, 0, go.Length);
                }
                request.Body = new byte[int.Parse(length)];
                var read = 0;
                while (read < request.Body.Length)
                {
                    var n = stream.Read(request.Body, read, request.Body.Length - read);
                    if (n == 0)
                    {
                        return null;
                    }
                    read += n;
                }
            }
            return request;
        }
    }
}
