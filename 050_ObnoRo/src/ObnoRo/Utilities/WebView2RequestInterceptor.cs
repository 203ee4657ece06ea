/*
 * Serves a WebView2 host's web requests from local zip UI packages when the network is
 * unavailable, the network is untrusted, or the file extension is forced local. The single
 * instance starts indexing the packages on a background task when it is created. Each package file
 * is opened and kept open, and its entries are mapped by app name and by lowercased relative path.
 * OnWebResourceRequested waits for that index, and then either leaves the request to the browser
 * or answers it. It answers with the packaged file, the shell third-party notice from disk, or a
 * 404. Each request URL is turned into an app name and a path key by GetAppNameAndPathFromUrl.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using ObnoRo.Config;
using ObnoRo.Features.Network;
using Evritra.VantageService.Utilities;
using Microsoft.Web.WebView2.Core;
using WidgetShared.Utilities;

namespace ObnoRo.Utilities
{
    public class WebView2RequestInterceptor
    {
        /// <summary>
        /// Starts unset and is set at the end of InitializeContentList, even when loading fails.
        /// Request handling blocks on it until the first load completes. Nothing in this class
        /// resets it, so requests do not wait during a later Reload.
        /// </summary>
        private readonly ManualResetEvent _entryInitEvent = new ManualResetEvent(false);
        /// <summary>
        /// App name mapped to a dictionary of lowercased package-relative path to zip entry, for
        /// example "foo" mapped to "index.html". Lookups must use the lowercased path from
        /// GetAppNameAndPathFromUrl.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, ZipArchiveEntry>> _appToEntryListMap = new ConcurrentDictionary<string, ConcurrentDictionary<string, ZipArchiveEntry>>();
        private readonly ConcurrentDictionary<string, ZipArchive> _appZipArchives = new ConcurrentDictionary<string, ZipArchive>();
        /// <summary>
        /// The underlying file streams stay open for as long as their archives are in use, because
        /// entries are opened lazily. ResetContent disposes them after the archives.
        /// </summary>
        private readonly ConcurrentDictionary<string, FileStream> _zipFileStreams = new ConcurrentDictionary<string, FileStream>();

        private const string ShellAppName = "shell";
        private const string ThirdPartyNoticeName = "ThirdPartyNotice.md";

        private readonly Dictionary<string, string> _contentTypeMap = new Dictionary<string, string>
        {
            { ".bmp", "image/bmp" },
            { ".css", "text/css" },
            { ".gif", "image/gif" },
            { ".htm", "text/html" },
            { ".html", "text/html" },
            { ".ico", "image/vnd.microsoft.icon" },
            { ".jpeg", "image/jpeg" },
            { ".jpg", "image/jpeg" },
            { ".js", "text/javascript" },
            { ".json", "application/json" },
            { ".png", "image/png" },
            { ".svg", "image/svg+xml" },
            { ".txt", "text/plain" },
            { ".xml", "text/xml" }
        };

        /// <summary>
        /// A URL whose last "." starts one of these extensions is served locally even when online.
        /// ".webp" has no entry in _contentTypeMap, so a packaged .webp file is sent with an empty
        /// content type.
        /// </summary>
        private readonly string[] _forceFromEmbededSourceList = new [] {".js", ".jpg", ".png", ".webp"};
        /// <summary>
        /// Created eagerly with the type, so the background package load starts the first time the
        /// class is touched, before GetInstance returns.
        /// </summary>
        private static readonly WebView2RequestInterceptor Instance = new WebView2RequestInterceptor();
        private WebView2RequestInterceptor()
        {
            Task.Run(new Action(InitializeContentList));
        }

        public bool IsInOfflineMode { get; set; }

        /// <summary>
        /// When true, requests to the route host are served from the packages or answered with 404,
        /// as if offline.
        /// </summary>
        public bool UntrustedNetwork { get; set; }

        public string UiName { get; set; }

        public static WebView2RequestInterceptor GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Handles each request in order. It first checks the host, then waits for the package
        /// index, then chooses between a local answer and the browser's own fetch. Returning
        /// without setting args.Response lets WebView2 continue with its normal network request.
        /// </summary>
        public void OnWebResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            if (args.Request?.Uri != null)
            {
                if (ConfigAgent.RouteRoot != null)
                {
                    var dstUri = new Uri(args.Request?.Uri);
                    var RouteRoot = new Uri(ConfigAgent.RouteRoot);
                    if (!dstUri.Host.Equals(RouteRoot.Host))
                    {
                        LogUtil.Logger.Info("WebView2RequestInterceptor: Fetch online:  " + dstUri.Host + dstUri.LocalPath);
                        return;
                    }
                }
                else
                {
                    LogUtil.Logger.Info("WebView2RequestInterceptor: ConfigAgent.RouteRoot is null");
                }
            }

            _entryInitEvent.WaitOne();
            // Local content is served when offline, on an untrusted network, or for forced
            // extensions. Any other route-host request is fetched online by the browser.
            if (!NetworkMonitorService.Instance.IsNetworkAvailable() || UntrustedNetwork || IsAlwaysFromEmbedResource(args.Request?.Uri))
            {
                // Serves the file when the app name and path key exist in the index. Otherwise the
                // request is answered here, or left alone for local debugger URLs.
                if (IsIncludedInOfflinePackage(args.Request?.Uri))
                {
                   FetchFromLocalResource(sender, args);
                }
                else
                {
                    // Shell URLs are not fetched online in this branch. Only the shell app's
                    // ThirdPartyNotice.md is served from disk, and everything else under
                    // "/v1/shell/" gets a 404.
                    if (args.Request?.Uri.Contains("/v1/shell/") ?? false)
                    {
                        var appNameAndPath = GetAppNameAndPathFromUrl(args.Request.Uri);
                        // Takes the last path segment of the already lowercased key. For
                        // "v1/shell/shell/thirdpartynotice.md" that is "thirdpartynotice.md",
                        // which the case-insensitive compare below matches.
                        var resource = appNameAndPath.Item2.Substring(appNameAndPath.Item2.LastIndexOf("/", StringComparison.Ordinal) + 1);
                        if (appNameAndPath.Item1 == ShellAppName
                            && string.Equals(resource, ThirdPartyNoticeName, StringComparison.InvariantCultureIgnoreCase)
                            )
                        {
                            FetchShellThirdPartyNotice(sender, args);
                        }
                        else
                        {
                            LogUtil.Logger.Info("WebView2RequestInterceptor: Return 404 direct for " + GetSecureLog(args.Request?.Uri));
                            GenerateNotFoundResponse(sender, args);
                        }
                    }
                    else
                    {
                        if (args.Request?.Uri?.Contains("127.0.0.1") ?? false)
                        {
                            LogUtil.Logger.Info("WebView2RequestInterceptor: local debugger running " + GetSecureLog(args.Request?.Uri));
                        }
                        else
                        {
                            LogUtil.Logger.Info("WebView2RequestInterceptor: Return 404 direct for " + GetSecureLog(args.Request?.Uri));
                            GenerateNotFoundResponse(sender, args);
                        }
                    }
                }
            }
            else
            {
                LogUtil.Logger.Info("WebView2RequestInterceptor: Fetch online:  " + GetSecureLog(args.Request?.Uri));
            }
        }

        /// <summary>
        /// Archives are disposed before the streams they read from. All three maps are then
        /// cleared, so the index is empty until InitializeContentList refills it.
        /// </summary>
        public void ResetContent()
        {
            foreach (var archive in _appZipArchives.Values)
            {
                archive.Dispose();
            }
            
            foreach (var fileStream in _zipFileStreams.Values)
            {
                fileStream.Dispose();
            }

            _zipFileStreams.Clear();
            _appZipArchives.Clear();
            _appToEntryListMap.Clear();
        }

        public void Reload()
        {
            InitializeContentList();
        }

        /// <summary>
        /// Rebuilds the whole index. It resets first, then loads every path listed by
        /// WidgetHostUiHelper, and finally sets the event. The constructor runs it on a task, and
        /// Reload runs it on the caller's thread.
        /// </summary>
        private void InitializeContentList()
        {
            try
            {
                ResetContent();

                var uiFileList = WidgetHostUiHelper.GetInstance().ListUiFilelocationPath;
                foreach (string uiFile in uiFileList)
                {
                    LogUtil.Logger.Info("Load ui. path: " + uiFile);
                    InitializeContentList(new FileInfo(uiFile));
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while constructing zip entries " + ex.Message);
            }

            _entryInitEvent.Set();
        }

        /// <summary>
        /// For a file named "wui-foo.zip", the package folder is "wui-foo" and the app name is
        /// "foo". An entry "wui-foo/Index.html" becomes the key "index.html". A later package with
        /// the same app name replaces the earlier one in all three maps. Any failure is logged, and
        /// the package is left out.
        /// </summary>
        private void InitializeContentList(FileInfo offlinePackage)
        {
            try
            {
                FileStream fileStream = offlinePackage.OpenRead();
                var offlinePackageArchive = new ZipArchive(fileStream, ZipArchiveMode.Read);
                var packageFolder = offlinePackage.Name.Replace(".zip", string.Empty);
                var appName = GetAppNameFromVtrUiFile(offlinePackage);
                // The stream is stored, not disposed, because the archive and its entries read
                // from it until ResetContent runs.
                _zipFileStreams[appName] = fileStream;
                _appZipArchives[appName] = offlinePackageArchive;

                var entryList = new ConcurrentDictionary<string, ZipArchiveEntry>();
                foreach (ZipArchiveEntry entry in offlinePackageArchive.Entries)
                {
                    // ignore case
                    var stripedKey = entry.FullName.Replace(packageFolder + "/", string.Empty).ToLowerInvariant();
                    entryList[stripedKey] = entry;
                }
                
                // The "wui-foo/" folder entry strips to an empty key and is dropped, so the empty
                // path never matches.
                entryList.TryRemove(string.Empty, out ZipArchiveEntry _);  // remove root folder

                _appToEntryListMap[appName] = entryList;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while InitializeContentList(" + offlinePackage.Name + "). ErrMsg: " + ex.Message);
            }
        }

        private bool IsAlwaysFromEmbedResource(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            path = path.ToLower();
            int index = path.LastIndexOf(".", StringComparison.Ordinal);
            if (index == -1)
            {
                return false;
            }
            string extension = path.Substring(index);

            return _forceFromEmbededSourceList.Contains(extension);
        }

        /// <summary>
        /// Both keys must be present. The path part is already lowercased by
        /// GetAppNameAndPathFromUrl, matching how the entry keys were stored.
        /// </summary>
        private bool IsIncludedInOfflinePackage(string target)
        {
            if (string.IsNullOrEmpty(target))
            {
                return false;
            }
            Tuple<string, string> appName = GetAppNameAndPathFromUrl(target);
            return _appToEntryListMap.ContainsKey(appName.Item1)
                && _appToEntryListMap[appName.Item1].ContainsKey(appName.Item2);        
        }

        /// <summary>
        /// The deferral brackets the response assignment. When Environment is null, the response is
        /// set to null and the deferral still completes.
        /// </summary>
        private void GenerateNotFoundResponse(CoreWebView2 webView2, CoreWebView2WebResourceRequestedEventArgs args)
        {
            var deferral = args.GetDeferral();
            args.Response = webView2.Environment?.CreateWebResourceResponse(null, 404, "NotFound", null);
            deferral.Complete();
        }

        /// <summary>
        /// Removes ".zip" and then drops the first four characters without checking them. A name
        /// shorter than that makes Substring throw, which the caller's catch logs.
        /// </summary>
        private string GetAppNameFromVtrUiFile(FileInfo offlinePackage)
        {
            return offlinePackage.Name.Replace(".zip", string.Empty).Substring("wui-".Length);
        }

        /// <summary>
        /// If MakeResponse returns null, no response is set and WebView2 fetches the request
        /// itself.
        /// </summary>
        private void FetchFromLocalResource(CoreWebView2 webView2, CoreWebView2WebResourceRequestedEventArgs args)
        {
            var deferral = args.GetDeferral();
            var resourceResponse = MakeResponse(webView2, args.Request);
            if (resourceResponse != null)
            {
                args.Response = resourceResponse;
            }
            deferral.Complete();
        }

        /// <summary>
        /// Only https URLs are served. A missing app or path makes the indexers throw
        /// KeyNotFoundException, which is logged and turned into a null result.
        /// </summary>
        private CoreWebView2WebResourceResponse MakeResponse(CoreWebView2 webView2, CoreWebView2WebResourceRequest request)
        {
            if (request == null)
            {
                return null;
            }

            var uri = request.Uri;
            if (uri.StartsWith("https://"))
            {
                try
                {
                    var appNameAndPath = GetAppNameAndPathFromUrl(uri);

                    ZipArchiveEntry zipArchiveEntry = _appToEntryListMap[appNameAndPath.Item1][appNameAndPath.Item2];
                    if (zipArchiveEntry == null)
                    {
                        return null;
                    }
                    // The lock serializes opening and copying entries, since all entries of an
                    // archive read from one shared FileStream and ZipArchive is not thread-safe.
                    lock (_appToEntryListMap)
                    {
                        using (var stream = zipArchiveEntry.Open())
                        {
                            // The entry is copied into memory so the response outlives the
                            // disposed entry stream. The stream position is reset to the start.
                            var ms = new MemoryStream();
                            stream.CopyTo(ms);
                            ms.Position = 0;
                            // The header is "Content-Type: " followed by GetContentType. For an
                            // unknown extension this is just "Content-Type: " with an empty value.
                            return webView2.Environment?.CreateWebResourceResponse(ms, 200, "OK", "Content-Type: " +  GetContentType(appNameAndPath.Item2));
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Exception while MakeResponse. ErrMsg: " + ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// "app/main.css" gives ".css" and "text/css". A path with no "." makes Substring(-1)
        /// throw, and an unmapped extension makes the dictionary throw, so both return an empty
        /// string. The lookup is case-sensitive, which works because the keys passed in are
        /// lowercased.
        /// </summary>
        private string GetContentType(string filePath)
        {
            try
            {
                var extension = filePath.Substring(filePath.LastIndexOf(".", StringComparison.Ordinal));
                return _contentTypeMap[extension];
            }
            catch
            {
                return string.Empty;
            }
        }

        private Tuple<string, string> GetAppNameAndPathFromUrl(string url)
        {
            string appName;
            var relativePath = string.Empty;
            var splittedUrl = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

           if (splittedUrl.Length >= 6 && url.Contains("/v1/web/"))
            {
                appName = splittedUrl[4];
                relativePath = splittedUrl[0] + "//"
                                + splittedUrl[1] + "/"
                                + splittedUrl[2] + "/"
                                + splittedUrl[3] + "/"
                                + splittedUrl[4] + "/"
                                + splittedUrl[5];
                
                // If the URL is exactly the prefix, nothing follows it, so only its length is
                // removed. Removing one more character would be out of range. The resulting empty
                // path later becomes "index.html".
                relativePath = relativePath == url ? url.Remove(0, relativePath.Length) : url.Remove(0, relativePath.Length + 1);

            }
            else if (splittedUrl.Length >= 5 && url.Contains("/v1/shell/"))
            {
                appName = splittedUrl[3];
                if (splittedUrl.Length >= 3)
                {
                    relativePath = splittedUrl[0] + "//"
                                + splittedUrl[1];
                    
                    relativePath = relativePath == url ? url.Remove(0, relativePath.Length) : url.Remove(0, relativePath.Length + 1);
                }
            }
            else
            {
                appName = "smbcontainerwidget";
                if (splittedUrl.Length >= 3)
                {
                    relativePath = splittedUrl[0] + "//"
                                    + splittedUrl[1];

                    relativePath = relativePath == url ? url.Remove(0, relativePath.Length) : url.Remove(0, relativePath.Length + 1);
                }
            }

            // relativePath: index.html?appId=... -> index.html
            if (relativePath != string.Empty)
            {
                var paramStart = relativePath.IndexOf("?");
                if (paramStart >= 0)
                {
                    relativePath = relativePath.Substring(0, paramStart);
                }
            }
            
            return new Tuple<string, string>(appName, string.IsNullOrEmpty(relativePath) ? "index.html" : relativePath.ToLowerInvariant());
        }

        /// <summary>
        /// Logs only the host and the path, dropping the scheme, query and fragment. A URL that Uri
        /// cannot parse is logged as an empty string.
        /// </summary>
        private string GetSecureLog(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }

            // url 时会出现异常,不能影响业务
            try
            {
                var uri = new Uri(url);
                return uri.Host + uri.LocalPath;
            }
            catch 
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a 500 response under a deferral. It is used when the notice file exists but
        /// cannot be opened.
        /// </summary>
        private void GenerateServerErrorResponse(CoreWebView2 webView2, CoreWebView2WebResourceRequestedEventArgs args)
        {
            var deferral = args.GetDeferral();
            args.Response = webView2.Environment.CreateWebResourceResponse(null, 500, "Internal Server Error\u200C", null);
            deferral.Complete();
        }

        private void FetchShellThirdPartyNotice(CoreWebView2 webView2, CoreWebView2WebResourceRequestedEventArgs args)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory usually ends with a separator. GetDirectoryName strips it, and
            // GetParent then goes up one level. For "...\\Host\\bin\\", the notice is looked up as
            // "...\\Host\\ThirdPartyNotice.md".
            var parentDir = Directory.GetParent(Path.GetDirectoryName(baseDir)).FullName;
            var noticePath = Path.Combine(parentDir, ThirdPartyNoticeName);

            if (!File.Exists(noticePath))
            {
                LogUtil.Logger.Warn("WebView2RequestInterceptor: ThirdPartyNotice.md not found in " + noticePath);
                GenerateNotFoundResponse(webView2, args);
                return;
            }

            try
            {
                var deferral = args.GetDeferral();
                // FileShare.ReadWrite lets the file open even while another process holds it for
                // writing. The stream is handed to the WebView2 response and not disposed here.
                var fileStream = new FileStream(noticePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                args.Response = webView2.Environment.CreateWebResourceResponse(fileStream, 200, "OK", "Content-Type: text/plain");
                deferral.Complete();                
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("WebView2RequestInterceptor: Exception while fetching ThirdPartyNotice.txt. ErrMsg: " + ex.Message);
                GenerateServerErrorResponse(webView2, args);
                return;
            }
        }

    }
}
