// Stand-in for the WebView2 runtime: the browser of a control. It renders nothing; it keeps the address it navigates
// to, the host objects and scripts it is given, and asks the web-resource filters for each document it navigates to,
// as the engine would, raising NavigationStarting and NavigationCompleted (successful when the answer is 2xx or
// no filter answers).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly List<Tuple<Regex, CoreWebView2WebResourceContext>> _filters = new List<Tuple<Regex, CoreWebView2WebResourceContext>>();
        private ulong _navigationId;

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
        }

        public CoreWebView2Environment Environment { get; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public string Source { get; private set; } = "about:blank";

        /// <summary>The host objects added to script, by name.</summary>
        public Dictionary<string, object> HostObjects { get; } = new Dictionary<string, object>();

        /// <summary>The scripts run so far and those to run on each document, in order.</summary>
        public List<string> Scripts { get; } = new List<string>();

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            _filters.Add(Tuple.Create(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase), resourceContext));
        }

        public void RemoveWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            _filters.RemoveAll(f => f.Item1.ToString() == "^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$" && f.Item2 == resourceContext);
        }

        public void AddHostObjectToScript(string name, object rawObject) => HostObjects[name] = rawObject;

        public void RemoveHostObjectFromScript(string name) => HostObjects.Remove(name);

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            return Task.FromResult(Guid.NewGuid().ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            return Task.FromResult("null");
        }

        public void Navigate(string uri)
        {
            var id = ++_navigationId;
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, id);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
                return;
            Source = uri;
            var status = 200;
            if (_filters.Any(f => f.Item1.IsMatch(uri) && (f.Item2 == CoreWebView2WebResourceContext.All || f.Item2 == CoreWebView2WebResourceContext.Document)))
            {
                var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri, "GET"), CoreWebView2WebResourceContext.Document);
                WebResourceRequested?.Invoke(this, args);
                args.WaitForDeferrals();
                status = args.Response?.StatusCode ?? 200;
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(status >= 200 && status < 300, id, status));
        }

        public void NavigateToString(string htmlContent)
        {
            Source = "about:blank";
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true, ++_navigationId, 200));
        }

        public void Reload() => Navigate(Source);

        public void PostWebMessageAsJson(string webMessageAsJson) => Scripts.Add("postMessage(" + webMessageAsJson + ")");

        public void PostWebMessageAsString(string webMessageAsString) => Scripts.Add("postMessage(\"" + webMessageAsString + "\")");
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;

        public bool AreDefaultContextMenusEnabled { get; set; } = true;

        public bool IsScriptEnabled { get; set; } = true;

        public bool IsWebMessageEnabled { get; set; } = true;

        public bool IsStatusBarEnabled { get; set; } = true;

        public bool AreHostObjectsAllowed { get; set; } = true;

        public bool IsZoomControlEnabled { get; set; } = true;

        public string UserAgent { get; set; } = "Mozilla/5.0";
    }
}
