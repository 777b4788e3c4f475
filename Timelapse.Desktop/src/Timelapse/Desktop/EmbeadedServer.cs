using System.Reflection;
using HeyRed.Mime;
using Tesses.WebServer;
using static Tesses.WebServer.DajuricSimpleHttpExtensions;

namespace Timelapse.Desktop
{
    /// <summary>
    /// Serves files embedded in this assembly, mapping the URL path to a resource name under
    /// resourcePrefix.
    /// </summary>
    public class EmbeadedServer : Server
    {
        private string resourcePrefix;
        public EmbeadedServer(string resourcePrefix)
        {
            this.resourcePrefix = resourcePrefix;
        }

        public override async Task GetAsync(ServerContext ctx)
        {
            var assm = Assembly.GetExecutingAssembly();
            if (assm != null)
            {
                // Slashes become dots to match resource naming, e.g. resourcePrefix "App" and
                // path "/css/a.css" give "App.css.a.css".
                var resname = resourcePrefix + ctx.UrlPath.Replace('/', '.');
                Stream? manifestResourceStream = assm.GetManifestResourceStream(resname);

                if (manifestResourceStream != null)
                {
                    await ctx.SendStreamAsync(manifestResourceStream, MimeTypesMap.GetMimeType(ctx.UrlPath));
                    return;
                }
                // For directory paths, a trailing dot is removed and index.html is tried instead,
                // e.g. "App." becomes "App.index.html".
                resname = resname.TrimEnd('.')+".index.html";
                manifestResourceStream = assm.GetManifestResourceStream(resname);
                if (manifestResourceStream != null)
                {
                    await ctx.SendStreamAsync(manifestResourceStream, MimeTypesMap.GetMimeType("index.html"));
                    return;
                }
            }
            // When no resource matches, the request goes to ServerNull.
            await ServerNull.GetAsync(ctx);
        }
    }
}
