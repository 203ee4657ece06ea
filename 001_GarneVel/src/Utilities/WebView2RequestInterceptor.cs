using System.IO.Compression;
using GarneVel.Config;
using Microsoft.Web.WebView2.Core;

namespace GarneVel.Utilities
{
    /// <summary>
    /// Serves the web UI from its offline packages when the shell is offline or the network is untrusted: each app's
    /// files come from CurrentUsingFolder\&lt;app&gt;.zip; a route-host request the packages lack gets a 404. Online,
    /// requests go to the network.
    /// </summary>
    public class WebView2RequestInterceptor
    {
        private static readonly WebView2RequestInterceptor Instance = new WebView2RequestInterceptor();

        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>
        {
            { ".css", "text/css" }, { ".gif", "image/gif" }, { ".html", "text/html" }, { ".jpg", "image/jpeg" },
            { ".js", "text/javascript" }, { ".json", "application/json" }, { ".png", "image/png" }, { ".svg", "image/svg+xml" },
            { ".webm", "video/webm" }, { ".webp", "image/webp" }
        };

        public static WebView2RequestInterceptor GetInstance() => Instance;

        public bool IsInOfflineMode { get; set; }

        public bool UntrustedNetwork { get; set; }

        /// <summary>The folder holding the web UI's offline packages (one zip per app).</summary>
        public string CurrentUsingFolder { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UI");

        public void OnWebResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            var uri = args.Request?.Uri;
            if (uri == null || !(IsInOfflineMode || UntrustedNetwork)
                || (ConfigAgent.RouteRoot != null && new Uri(uri).Host != new Uri(ConfigAgent.RouteRoot).Host))
            {
                return;
            }
            var (app, path) = GetAppNameAndPathFromUrl(uri);
            var package = Path.Combine(CurrentUsingFolder, app + ".zip");
            byte[] content = null;
            if (File.Exists(package))
            {
                using var archive = ZipFile.OpenRead(package);
                var entry = archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, path, StringComparison.OrdinalIgnoreCase));
                if (entry != null)
                {
                    using var stream = entry.Open();
                    using var copy = new MemoryStream();
                    stream.CopyTo(copy);
                    content = copy.ToArray();
                }
            }
            if (content == null)
            {
                LogUtil.Logger.Info("WebView2RequestInterceptor: 404 for " + app + "/" + path);
                args.Response = sender.Environment.CreateWebResourceResponse(null, 404, "Not Found", string.Empty);
                return;
            }
            ContentTypes.TryGetValue(Path.GetExtension(path).ToLowerInvariant(), out var type);
            args.Response = sender.Environment.CreateWebResourceResponse(new MemoryStream(content), 200, "OK",
                "Content-Type: " + (type ?? "application/octet-stream"));
        }

        /// <summary>
        /// The app and the file a web UI address names: ".../v1/web/&lt;app&gt;/&lt;path&gt;" or ".../v1/shell/&lt;app&gt;/&lt;path&gt;";
        /// any other address is the "main" app. The path drops the query and the route, and is index.html when empty.
        /// </summary>
        public Tuple<string, string> GetAppNameAndPathFromUrl(string url)
        {
            var local = new Uri(url).AbsolutePath.Trim('/');
            var parts = local.Split('/');
            string app = "main", path = local;
            if (parts.Length >= 3 && parts[0] == "v1" && (parts[1] == "web" || parts[1] == "shell"))
            {
                app = parts[2];
                path = string.Join("/", parts.Skip(3));
            }
            return new Tuple<string, string>(app, string.IsNullOrEmpty(path) ? "index.html" : path);
        }
    }
}
