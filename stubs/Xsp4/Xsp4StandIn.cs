// Stand-in for xsp4, the ASP.NET test server of Debian's mono-xsp4 package. That package's xsp4.exe (4.2) does not
// start on Mono 6.8: it is built against Mono.Security's Protocol.Tls types, which Mono 6.8 no longer has
// (TypeLoadException on Mono.Security.Protocol.Tls.PrivateKeySelectionCallback). This serves one ASP.NET application
// (--root, virtual path "/") over plain HTTP, one request per connection, through System.Web's own hosting
// (ApplicationHost, HttpRuntime). It takes xsp4's options --address, --port, --root and --nonstop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Xsp4StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var address = "0.0.0.0";
            var port = 8080;
            var root = Directory.GetCurrentDirectory();
            var nonstop = false;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--address": address = args[++i]; break;
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--root": root = args[++i]; break;
                    case "--nonstop": nonstop = true; break;
                    // Any other option ends the program with exit code 1 here, whereas xsp4 itself
                    // also accepts options such as --https and --applications.
                    default:
                        Console.Error.WriteLine("Unknown option: " + args[i]);
                        return 1;
                }
            }

            root = Path.GetFullPath(root);
            var host = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", root);
            host.Start(address, port);
            Console.WriteLine("Listening on address: " + address);
            Console.WriteLine("Root directory: " + root);
            Console.WriteLine("Listening on port: " + port);

            if (nonstop)
                Thread.Sleep(Timeout.Infinite);
            Console.WriteLine("Hit Return to stop the server.");
            Console.ReadLine();
            return 0;
        }
    }

    /// <summary>
    /// Lives in the application's domain: accepts connections and hands each request to HttpRuntime.
    /// </summary>
    public class SiteHost : MarshalByRefObject
    {
        private TcpListener _listener;

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Start(string address, int port)
        {
            _listener = new TcpListener(IPAddress.Parse(address), port);
            _listener.Start();
            new Thread(acceptConnections) { IsBackground = true }.Start();
        }

        private void acceptConnections()
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => serve(client));
            }
        }

        private static void serve(TcpClient client)
        {
            try
            {
                HttpRuntime.ProcessRequest(SocketWorkerRequest.Read(client));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                client.Close();
            }
        }
    }

    /// <summary>
    /// One HTTP request read from a connection; the response goes back on it and the connection is closed at the end.
    /// </summary>
    public class SocketWorkerRequest : SimpleWorkerRequest
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly string _verb;
        private readonly string _rawUrl;
        private readonly Dictionary<string, string> _headers;
        private readonly byte[] _body;
        private readonly MemoryStream _response = new MemoryStream();
        private readonly StringBuilder _responseHeaders = new StringBuilder();
        private string _status = "200 OK";
        private bool _headersSent;

        private SocketWorkerRequest(TcpClient client, NetworkStream stream, string verb, string rawUrl, Dictionary<string, string> headers, byte[] body)
            : base(rawUrl.Split('?')[0].TrimStart('/'), rawUrl.Contains("?") ? rawUrl.Substring(rawUrl.IndexOf('?') + 1) : string.Empty, TextWriter.Null)
        {
            _client = client;
            _stream = stream;
            _verb = verb;
            _rawUrl = rawUrl;
            _headers = headers;
            _body = body;
        }

        public static SocketWorkerRequest Read(TcpClient client)
        {
            var stream = client.GetStream();
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                var b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("Connection closed before the request was complete");
                head.Append((char)b);
            }

            var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var requestLine = lines[0].Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }

            string contentLength;
            var body = new byte[headers.TryGetValue("Content-Length", out contentLength) ? int.Parse(contentLength) : 0];
            for (var read = 0; read < body.Length; )
            {
                var n = stream.Read(body, read, body.Length - read);
                if (n <= 0)
                    throw new IOException("Connection closed before the request body was complete");
                read += n;
            }

            return new SocketWorkerRequest(client, stream, requestLine[0], requestLine[1], headers, body);
        }

        public override string GetHttpVerbName() { return _verb; }
        public override string GetHttpVersion() { return "HTTP/1.0"; }
        public override string GetRawUrl() { return _rawUrl; }
        public override string GetRemoteAddress() { return ((IPEndPoint)_client.Client.RemoteEndPoint).Address.ToString(); }
        public override int GetRemotePort() { return ((IPEndPoint)_client.Client.RemoteEndPoint).Port; }
        public override string GetLocalAddress() { return ((IPEndPoint)_client.Client.LocalEndPoint).Address.ToString(); }
        public override int GetLocalPort() { return ((IPEndPoint)_client.Client.LocalEndPoint).Port; }
        public override byte[] GetPreloadedEntityBody() { return _body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override string GetKnownRequestHeader(int index)
        {
            string value;
            return _headers.TryGetValue(GetKnownRequestHeaderName(index), out value) ? value : null;
        }

        public override string GetUnknownRequestHeader(string name)
        {
            string value;
            return _headers.TryGetValue(name, out value) ? value : null;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            var unknown = new List<string[]>();
            foreach (var header in _headers)
                if (GetKnownRequestHeaderIndex(header.Key) < 0)
                    unknown.Add(new[] { header.Key, header.Value });
            return unknown.ToArray();
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            _status = statusCode + " " + statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            // The application's own Connection header is dropped and FlushResponse always sends
            // "Connection: close", so every connection carries one request, whereas xsp4 can keep
            // a connection alive between requests.
            if (!name.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                _responseHeaders.Append(name).Append(": ").Append(value).Append("\r\n");
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            _response.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                file.Seek(offset, SeekOrigin.Begin);
                var data = new byte[length];
                file.Read(data, 0, data.Length);
                _response.Write(data, 0, data.Length);
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            throw new NotSupportedException("Sending a response from a file handle");
        }

        public override void FlushResponse(bool finalFlush)
        {
            if (!_headersSent)
            {
                var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + _status + "\r\n" + _responseHeaders + "Connection: close\r\n\r\n");
                _stream.Write(head, 0, head.Length);
                _headersSent = true;
            }
            _response.WriteTo(_stream);
            _response.SetLength(0);
        }

        public override void EndOfRequest()
        {
            try
            {
                FlushResponse(true);
            }
            finally
            {
                _client.Close();
            }
        }
    }
}
