// Stand-in for the WebView2 runtime: what the browser's events carry.
using System;
using System.Threading;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext
    {
        All,
        Document,
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs(Exception error)
        {
            InitializationException = error;
        }

        public bool IsSuccess => InitializationException == null;

        public Exception InitializationException { get; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; set; }
    }

    /// <summary>A response handed to the browser; there is no page here to read it.</summary>
    public class CoreWebView2WebResourceResponse
    {
    }

    public class CoreWebView2Deferral
    {
        private readonly CountdownEvent _pending;
        private int _completed;

        internal CoreWebView2Deferral(CountdownEvent pending)
        {
            _pending = pending;
            _pending.AddCount();
        }

        public void Complete()
        {
            if (Interlocked.Exchange(ref _completed, 1) == 0)
                _pending.Signal();
        }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        private readonly CountdownEvent _pending = new CountdownEvent(1);

        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request)
        {
            Request = request;
        }

        public CoreWebView2WebResourceRequest Request { get; }

        public CoreWebView2WebResourceResponse Response { get; set; }

        public CoreWebView2Deferral GetDeferral() => new CoreWebView2Deferral(_pending);

        /// <summary>Waits (a minute at most) until every deferral taken by the handlers is completed.</summary>
        internal void WaitForDeferrals()
        {
            _pending.Signal();
            _pending.Wait(TimeSpan.FromMinutes(1));
        }
    }
}
