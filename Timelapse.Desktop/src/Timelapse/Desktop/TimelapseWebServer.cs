using System.Text;
using SixLabors.ImageSharp;
using Tesses.WebServer;

namespace Timelapse.Desktop
{
    /// <summary>
    /// Serves the embedded page and, on /api/stream.jpg, the window's frames as a multipart JPEG
    /// stream, on the port of the settings while the web server is enabled.
    /// </summary>
    public class TimelapseWebServer : Server
    {
        private MainForm form;
        private EmbeadedServer files = new EmbeadedServer("Timelapse.ServerFiles");

        public TimelapseWebServer(MainForm form)
        {
            this.form = form;
        }

        /// <summary>
        /// Returns at once when the web server is off; otherwise it accepts connections for as long
        /// as the process runs.
        /// </summary>
        public void Listen()
        {
            if (!this.form.Instance.Model.enableWebServer)
            {
                return;
            }
            new HttpServerListener(this.form.Instance.Model.timelapsePort, new ProxyServer(this)).Listen();
        }

        public override async Task GetAsync(ServerContext ctx)
        {
            if (ctx.UrlPath != "/api/stream.jpg")
            {
                await this.files.GetAsync(ctx);
                return;
            }
            await ctx.NetworkStream.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 200 OK\r\nConnection: close\r\nCache-Control: no-cache\r\nContent-Type: multipart/x-mixed-replace; boundary=frame\r\n\r\n"));
            // GetAsync returns with the connection open; each frame is written from NewFrame, and
            // a frame that arrives while the last one is still being sent is skipped.
            int busy = 0;
            EventHandler<NewFrameEventArgs>? handler = null;
            handler = async (sender, e) =>
            {
                if (Interlocked.Exchange(ref busy, 1) == 1)
                {
                    return;
                }
                using var ms = new MemoryStream();
                try
                {
                    // The window disposes each frame once it has shown it, so a frame can be gone.
                    e.Image.SaveAsJpeg(ms);
                }
                catch (ObjectDisposedException)
                {
                    busy = 0;
                    return;
                }
                try
                {
                    await ctx.NetworkStream.WriteAsync(Encoding.ASCII.GetBytes(
                        $"--frame\r\nContent-Type: image/jpeg\r\nContent-Length: {ms.Length}\r\n\r\n"));
                    await ctx.NetworkStream.WriteAsync(ms.ToArray());
                    await ctx.NetworkStream.WriteAsync(Encoding.ASCII.GetBytes("\r\n"));
                    busy = 0;
                }
                catch (Exception)
                {
                    this.form.NewFrame -= handler;
                    await ctx.NetworkStream.DisposeAsync();
                }
            };
            this.form.NewFrame += handler;
        }
    }
}
