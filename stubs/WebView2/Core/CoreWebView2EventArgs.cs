// Stand-in for the WebView2 runtime: what the browser's events carry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext
    {
        All,
        Document,
        Stylesheet,
        Image,
        Media,
        Font,
        Script,
        XmlHttpRequest,
        Fetch,
        TextTrack,
        EventSource,
        Websocket,
        Manifest,
        SignedExchange,
        Ping,
        CspViolationReport,
        Other,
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
        internal CoreWebView2WebResourceRequest(string uri, string method)
        {
            Uri = uri;
            Method = method;
        }

        public string Uri { get; set; }

        public string Method { get; set; }

        public Stream Content { get; set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            Content = content;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            Headers = headers;
        }

        public Stream Content { get; set; }

        public int StatusCode { get; set; }

        public string ReasonPhrase { get; set; }

        /// <summary>The headers as given, "Name: value" lines.</summary>
        public string Headers { get; }
    }

    public class CoreWebView2Deferral : IDisposable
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

        public void Dispose() => Complete();
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        private readonly CountdownEvent _pending = new CountdownEvent(1);

        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context)
        {
            Request = request;
            ResourceContext = context;
        }

        public CoreWebView2WebResourceRequest Request { get; }

        public CoreWebView2WebResourceContext ResourceContext { get; }

        public CoreWebView2WebResourceResponse Response { get; set; }

        public CoreWebView2Deferral GetDeferral() => new CoreWebView2Deferral(_pending);

        /// <summary>Waits (a minute at most) until every deferral taken by the handlers is completed.</summary>
        internal void WaitForDeferrals()
        {
            _pending.Signal();
            _pending.Wait(TimeSpan.FromMinutes(1));
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
        {
            Uri = uri;
            NavigationId = navigationId;
        }

        public string Uri { get; }

        public ulong NavigationId { get; }

        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, ulong navigationId, int httpStatusCode)
        {
            IsSuccess = isSuccess;
            NavigationId = navigationId;
            HttpStatusCode = httpStatusCode;
        }

        public bool IsSuccess { get; }

        public ulong NavigationId { get; }

        public int HttpStatusCode { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }

        public string TryGetWebMessageAsString() => WebMessageAsJson;
    }
}
