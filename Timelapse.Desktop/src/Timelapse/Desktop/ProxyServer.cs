/*
 * Forwards every request to a wrapped IServer and then disposes the connection's network stream.
 * The one exception is a GET whose raw URL is exactly /api/stream.jpg, which stays open after the
 * wrapped server returns.
 */
using Tesses.WebServer;

namespace Timelapse.Desktop
{
    public class ProxyServer : IServer
    {
        IServer dest;
        public ProxyServer(IServer svr)
        {
            dest = svr;
        }
        public void AddCors(ServerContext ctx)
        {
            dest.AddCors(ctx);
        }

        public async Task<bool> BeforeAsync(ServerContext ctx)
        {
            return await dest.BeforeAsync(ctx);
        }

        public async Task GetAsync(ServerContext ctx)
        {
            await dest.GetAsync(ctx);
            // The match is exact, so a URL with a query string such as /api/stream.jpg?t=1 is
            // closed like any other GET.
            if (ctx.RawUrl != "/api/stream.jpg") await ctx.NetworkStream.DisposeAsync();
        }

        public async Task OptionsAsync(ServerContext ctx)
        {
            await dest.OptionsAsync(ctx);
            await ctx.NetworkStream.DisposeAsync();
        }

        public async Task OtherAsync(ServerContext ctx)
        {
            await dest.OtherAsync(ctx);
            await ctx.NetworkStream.DisposeAsync();
        }

        public async Task PostAsync(ServerContext ctx)
        {
            await dest.PostAsync(ctx);
            await ctx.NetworkStream.DisposeAsync();
        }
    }
}
