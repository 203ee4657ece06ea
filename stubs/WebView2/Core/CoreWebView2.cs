// Stand-in for the WebView2 runtime: the browser of a control. It renders nothing; it asks the web-resource filters
// for each document it navigates to, as the engine would, and waits for their deferrals.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly List<Tuple<Regex, CoreWebView2WebResourceContext>> _filters = new List<Tuple<Regex, CoreWebView2WebResourceContext>>();

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
        }

        public CoreWebView2Environment Environment { get; }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            _filters.Add(Tuple.Create(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase), resourceContext));
        }

        public void Navigate(string uri)
        {
            if (_filters.Any(f => f.Item1.IsMatch(uri) && (f.Item2 == CoreWebView2WebResourceContext.All || f.Item2 == CoreWebView2WebResourceContext.Document)))
            {
                var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri));
                WebResourceRequested?.Invoke(this, args);
                args.WaitForDeferrals();
            }
        }

        /// <summary>No page is loaded here to receive the message.</summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
        }
    }
}
