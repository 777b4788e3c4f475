// Replaces the Tesses.WebServer package, which is not used here: a small HTTP/1.1 server written
// from the program's calls. HttpServerListener accepts connections on a port, reads one request
// from each (method, path, query, headers) into a ServerContext and hands it to an IServer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Tesses.WebServer
{
    public interface IServer
    {
        void AddCors(ServerContext ctx);
        Task<bool> BeforeAsync(ServerContext ctx);
        Task GetAsync(ServerContext ctx);
        Task PostAsync(ServerContext ctx);
        Task OptionsAsync(ServerContext ctx);
        Task OtherAsync(ServerContext ctx);
    }

    public class ServerContext
    {
        public ServerContext(string method, string rawUrl, Dictionary<string, string> requestHeaders, Stream networkStream)
        {
            this.Method = method;
            this.RawUrl = rawUrl;
            var query = rawUrl.IndexOf('?');
            this.UrlPath = WebUtility.UrlDecode(query < 0 ? rawUrl : rawUrl.Substring(0, query));
            this.QueryParams = new Dictionary<string, string>();
            if (query >= 0)
            {
                foreach (var pair in rawUrl.Substring(query + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var eq = pair.IndexOf('=');
                    this.QueryParams[WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
                }
            }
            this.RequestHeaders = requestHeaders;
            this.NetworkStream = networkStream;
        }

        public string Method { get; }
        public string RawUrl { get; }
        public string UrlPath { get; }
        public Dictionary<string, string> QueryParams { get; }
        public Dictionary<string, string> RequestHeaders { get; }
        public Dictionary<string, string> ResponseHeaders { get; } = new Dictionary<string, string>();
        public Stream NetworkStream { get; }
    }

    /// <summary>
    /// A server that has none of the methods: each answers as such a server does.
    /// </summary>
    public class Server : IServer
    {
        public static IServer ServerNull { get; } = new NotFoundServer();

        public virtual void AddCors(ServerContext ctx)
        {
            ctx.ResponseHeaders["Access-Control-Allow-Origin"] = "*";
        }

        public virtual Task<bool> BeforeAsync(ServerContext ctx) => Task.FromResult(false);

        public virtual Task GetAsync(ServerContext ctx) => ctx.SendStatusAsync(405, "Method Not Allowed");

        public virtual Task PostAsync(ServerContext ctx) => ctx.SendStatusAsync(405, "Method Not Allowed");

        public virtual Task OptionsAsync(ServerContext ctx)
        {
            this.AddCors(ctx);
            return ctx.SendStatusAsync(204, "No Content");
        }

        public virtual Task OtherAsync(ServerContext ctx) => ctx.SendStatusAsync(405, "Method Not Allowed");

        class NotFoundServer : Server
        {
            public override Task GetAsync(ServerContext ctx) => ctx.SendStatusAsync(404, "Not Found");

            public override Task PostAsync(ServerContext ctx) => ctx.SendStatusAsync(404, "Not Found");

            public override Task OtherAsync(ServerContext ctx) => ctx.SendStatusAsync(404, "Not Found");
        }
    }

    public static class DajuricSimpleHttpExtensions
    {
        public static async Task SendStreamAsync(this ServerContext ctx, Stream strm, string contentType = "application/octet-stream")
        {
            using (strm)
            {
                ctx.ResponseHeaders["Content-Type"] = contentType;
                if (strm.CanSeek)
                {
                    ctx.ResponseHeaders["Content-Length"] = (strm.Length - strm.Position).ToString();
                }
                await WriteHeadAsync(ctx, 200, "OK");
                if (ctx.Method != "HEAD")
                {
                    await strm.CopyToAsync(ctx.NetworkStream);
                }
            }
        }

        internal static async Task SendStatusAsync(this ServerContext ctx, int status, string reason)
        {
            var body = Encoding.UTF8.GetBytes($"{status} {reason}\n");
            ctx.ResponseHeaders["Content-Type"] = "text/plain";
            ctx.ResponseHeaders["Content-Length"] = body.Length.ToString();
            await WriteHeadAsync(ctx, status, reason);
            await ctx.NetworkStream.WriteAsync(body);
        }

        static async Task WriteHeadAsync(ServerContext ctx, int status, string reason)
        {
            var head = new StringBuilder($"HTTP/1.1 {status} {reason}\r\nConnection: close\r\n");
            foreach (var header in ctx.ResponseHeaders)
            {
                head.Append($"{header.Key}: {header.Value}\r\n");
            }
            await ctx.NetworkStream.WriteAsync(Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()));
        }
    }

    /// <summary>
    /// Listens on a port of every address, one request a connection.
    /// </summary>
    public class HttpServerListener
    {
        readonly TcpListener listener;
        readonly IServer server;

        public HttpServerListener(int port, IServer server)
        {
            this.listener = new TcpListener(IPAddress.Any, port);
            this.server = server;
        }

        public void Listen()
        {
            this.listener.Start();
            while (true)
            {
                var client = this.listener.AcceptTcpClient();
                _ = Task.Run(() => this.HandleAsync(client));
            }
        }

        async Task HandleAsync(TcpClient client)
        {
            var stream = client.GetStream();
            try
            {
                var request = await ReadLineAsync(stream);
                var parts = request?.Split(' ');
                if (parts == null || parts.Length < 2)
                {
                    client.Dispose();
                    return;
                }
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string? line;
                while (!string.IsNullOrEmpty(line = await ReadLineAsync(stream)))
                {
                    var colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                }
                var ctx = new ServerContext(parts[0], parts[1], headers, stream);
                if (await this.server.BeforeAsync(ctx))
                {
                    return;
                }
                await (parts[0] switch
                {
                    "GET" or "HEAD" => this.server.GetAsync(ctx),
                    "POST" => this.server.PostAsync(ctx),
                    "OPTIONS" => this.server.OptionsAsync(ctx),
                    _ => this.server.OtherAsync(ctx),
                });
            }
            catch (Exception)
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// Reads one CRLF-ended line byte by byte, so the body stays in the stream.
        /// </summary>
        static async Task<string?> ReadLineAsync(Stream stream)
        {
            var line = new List<byte>();
            var one = new byte[1];
            while (await stream.ReadAsync(one) == 1)
            {
                if (one[0] == '\n')
                {
                    return Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
                }
                line.Add(one[0]);
            }
            return line.Count > 0 ? Encoding.ASCII.GetString(line.ToArray()) : null;
        }
    }
}
