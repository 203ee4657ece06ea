/*
 * Runs each web request synchronously through a PqcCurlClient. The caller writes the body into an
 * in-memory stream from GetRequestStream. GetResponse then configures a client with URI, proxy,
 * server credentials, method, post-quantum curves, headers and body, and performs the transfer
 * into a memory buffer. The result is wrapped in a PqcWebResponse. The async and Begin/End members
 * wrap the synchronous ones through Task.Run and TaskToApm, and TaskToApm turns a task into the
 * IAsyncResult form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

using GarneVel.Net.Pqc.Internal;

namespace GarneVel.Net.Pqc
{
    public class PqcWebRequest : WebRequest
    {
        private readonly Uri _requestUri;
        /// <summary>
        /// The same stream is returned on every GetRequestStream call and ApplyBody reads it all,
        /// so everything written accumulates into one body.
        /// </summary>
        private readonly MemoryStream _requestBodyStream = new MemoryStream();
        private string _contentType;
        private ICredentials _credentials;
        private IWebProxy _proxy;
        /// <summary>
        /// Separates never set from set to null: once Proxy is assigned, even null, the explicit
        /// value is used and the system proxy is skipped.
        /// </summary>
        private bool _proxyConfigured;
        private bool _preAuthenticate;
        private bool _aborted;
        private WebHeaderCollection _headers = new WebHeaderCollection();
        private string _method = "GET";
        private long _contentLength = -1;
        private int _timeout = 100000;

        public PqcWebRequest(Uri requestUri)
        {
            _requestUri = requestUri ?? throw new ArgumentNullException(nameof(requestUri));
        }

        public PqcWebRequest(Uri requestUri, EnterImpersonationScope enterImpersonationScope)
            : this(requestUri)
        {
            Impersonation = enterImpersonationScope;
        }

        public override string Method
        {
            get => _method;
            // A blank method falls back to GET.
            set => _method = string.IsNullOrWhiteSpace(value) ? "GET" : value;
        }

        public override Uri RequestUri => _requestUri;

        public override WebHeaderCollection Headers
        {
            get => _headers;
            // Null becomes an empty collection, so ApplyHeaders can always enumerate _headers.
            set => _headers = value ?? new WebHeaderCollection();
        }

        public override string ContentType
        {
            get => _contentType;
            set => _contentType = value;
        }

        public override long ContentLength
        {
            get => _contentLength;
            set => _contentLength = value;
        }

        public override ICredentials Credentials
        {
            get => _credentials;
            set => _credentials = value;
        }

        public override IWebProxy Proxy
        {
            get
            {
                // Until set, reading Proxy looks up the system proxy under Impersonation each
                // time.
                return _proxyConfigured
                    ? _proxy
                    : PqcProxyResolver.GetSystemProxy(Impersonation, null);
            }
            set
            {
                _proxy = value;
                _proxyConfigured = true;
            }
        }

        public override bool PreAuthenticate
        {
            get => _preAuthenticate;
            set => _preAuthenticate = value;
        }

        public EnterImpersonationScope Impersonation { get; set; }

        public Action<PqcRequestDiagnostics> RequestDiagnostics { get; set; }

        public override int Timeout
        {
            get => _timeout;
            set => _timeout = value;
        }

        public override Stream GetRequestStream()
        {
            ThrowIfAborted();
            return _requestBodyStream;
        }

        public override Task<Stream> GetRequestStreamAsync()
        {
            // The body stream already exists in memory, so an already completed task is returned.
            return Task.FromResult(GetRequestStream());
        }

        public override IAsyncResult BeginGetRequestStream(AsyncCallback callback, object state)
        {
            return TaskToApm.Begin(GetRequestStreamAsync(), callback, state);
        }

        public override Stream EndGetRequestStream(IAsyncResult asyncResult)
        {
            return TaskToApm.End<Stream>(asyncResult);
        }

        public override WebResponse GetResponse()
        {
            ThrowIfAborted();

            using (PqcCurlClient client = new PqcCurlClient())
            using (MemoryStream responseBuffer = new MemoryStream())
            {
                PqcResolvedProxy resolvedProxy = ResolveProxy();
                // No HTTP version is passed here, unlike the handler path, which passes
                // request.Version.
                client.SetRequestUri(_requestUri, null);
                client.ConfigureProxy(resolvedProxy);
                // Credentials are looked up for the request URI itself; a missing password is sent
                // as an empty string.
                NetworkCredential credential = _credentials == null ? null : PqcProxyResolver.TryGetNetworkCredential(_credentials, _requestUri);
                if (credential != null) client.SetServerCredentials(PqcProxyResolver.BuildUserName(credential), credential.Password ?? string.Empty);
                client.SetMethod(_method);
                client.EnablePostQuantumMode(PqcCurlClient.DefaultCurves);
                ApplyHeaders(client);
                ApplyBody(client);
                // The whole response body is buffered in memory before any of it is handed to the
                // caller.
                client.SetDataHandler(chunk => responseBuffer.Write(chunk, 0, chunk.Length));
                client.Perform();
                // Raised before the status check, so diagnostics are reported for error responses
                // too.
                RaiseDiagnostics(resolvedProxy, client);

                // The response receives a copy of the buffer from ToArray, so it stays readable
                // after the client and buffer are disposed at the end of the using block.
                PqcWebResponse response = new PqcWebResponse(
                    client.EffectiveRequestUri ?? _requestUri,
                    client.ResponseHeaders,
                    responseBuffer.ToArray(),
                    client.ResponseBodyWasAutoDecoded);
                // As with HttpWebRequest, an error status is thrown as a protocol error carrying the response.
                if (client.ResponseStatusCode >= 400)
                    throw new WebException("The remote server returned an error: (" + client.ResponseStatusCode + ") " + client.ResponseReasonPhrase + ".", null, WebExceptionStatus.ProtocolError, response);
                return response;
            }
        }

        public override Task<WebResponse> GetResponseAsync()
        {
            // Runs the blocking GetResponse on a pool thread, with no cancellation token.
            return Task.Run(() => GetResponse());
        }

        public override IAsyncResult BeginGetResponse(AsyncCallback callback, object state)
        {
            return TaskToApm.Begin(GetResponseAsync(), callback, state);
        }

        public override WebResponse EndGetResponse(IAsyncResult asyncResult)
        {
            return TaskToApm.End<WebResponse>(asyncResult);
        }

        public override void Abort()
        {
            // Only sets a flag; any later GetRequestStream or GetResponse call throws WebException
            // with RequestCanceled.
            _aborted = true;
        }

        private PqcResolvedProxy ResolveProxy()
        {
            // An explicit proxy, even null, is resolved directly; otherwise the system proxy is
            // looked up under Impersonation without any credential wrapper.
            return _proxyConfigured
                ? PqcProxyResolver.Resolve(_requestUri, _proxy)
                : PqcProxyResolver.ResolveSystem(_requestUri, Impersonation, null, null);
        }

        private void RaiseDiagnostics(PqcResolvedProxy proxy, PqcCurlClient client)
        {
            Action<PqcRequestDiagnostics> handler = RequestDiagnostics;
            if (handler == null)
            {
                return;
            }

            // Exceptions from the diagnostics hook are swallowed, so they cannot turn a finished
            // transfer into a failure.
            try
            {
                handler(new PqcRequestDiagnostics(
                    client.EffectiveRequestUri ?? _requestUri,
                    proxy != null && proxy.IsEnabled ? proxy.ProxyAddress : null,
                    client.ServerIpAddress,
                    client.ServerPort));
            }
            catch
            {
            }
        }

        private void ApplyHeaders(PqcCurlClient client)
        {
            // The ContentType property is sent only when Headers has no non-blank Content-Type, so
            // a header set directly wins and is not duplicated.
            if (!string.IsNullOrWhiteSpace(_contentType) &&
                string.IsNullOrWhiteSpace(_headers[HttpRequestHeader.ContentType]))
            {
                client.AddRequestHeader("Content-Type", _contentType);
            }

            foreach (string key in _headers.AllKeys)
            {
                // Content-Length is never forwarded, whatever the caller set, and blank keys are
                // skipped.
                if (string.IsNullOrWhiteSpace(key) || string.Equals(key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string[] values = _headers.GetValues(key);
                if (values == null) continue;

                foreach (string value in values)
                {
                    client.AddRequestHeader(key, value);
                }
            }
        }

        private void ApplyBody(PqcCurlClient client)
        {
            // Example: a GET with nothing written yields an empty array and no body is set; a POST
            // with nothing written still attaches the empty array.
            byte[] body = _requestBodyStream.ToArray();
            if (body.Length == 0 && !ShouldAttachBody(_method))
            {
                return;
            }

            client.SetRequestBody(body);
        }

        private static bool ShouldAttachBody(string method)
        {
            return string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(method, "PUT", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(method, "PATCH", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(method, "DELETE", StringComparison.OrdinalIgnoreCase);
        }

        private void ThrowIfAborted()
        {
            if (_aborted)
            {
                throw new WebException("The request was aborted.", WebExceptionStatus.RequestCanceled);
            }
        }
    }

    /// <summary>
    /// A response whose body and headers are already in memory, with the headers filtered for
    /// auto-decoded bodies; the setters throw NotSupportedException.
    /// </summary>
    internal sealed class PqcWebResponse : WebResponse
    {
        private readonly Uri _responseUri;
        private readonly WebHeaderCollection _headers;
        private readonly MemoryStream _bodyStream;
        private readonly string _contentType;

        internal PqcWebResponse(Uri responseUri, IDictionary<string, List<string>> headers, byte[] body, bool responseBodyWasAutoDecoded)
        {
            _responseUri = responseUri;
            _headers = BuildHeaderCollection(headers, responseBodyWasAutoDecoded);
            // The body is wrapped in a read-only MemoryStream, so callers cannot write to it.
            _bodyStream = new MemoryStream(body ?? Array.Empty<byte>(), false);
            // Read once from the filtered headers, so ContentType never changes afterwards.
            _contentType = _headers[HttpResponseHeader.ContentType];
        }

        public override long ContentLength
        {
            // Reports the length of the buffered body, which after auto-decoding is the decoded
            // size rather than any header value.
            get => _bodyStream.Length;
            set => throw new NotSupportedException();
        }

        public override string ContentType
        {
            get => _contentType;
            set => throw new NotSupportedException();
        }

        public override WebHeaderCollection Headers => _headers;

        public override Uri ResponseUri => _responseUri;

        public override Stream GetResponseStream()
        {
            // Every caller gets the same stream, rewound to the start; after Close it is disposed
            // and setting Position throws ObjectDisposedException.
            _bodyStream.Position = 0;
            return _bodyStream;
        }

        public override void Close()
        {
            _bodyStream.Dispose();
            base.Close();
        }

        private static WebHeaderCollection BuildHeaderCollection(IDictionary<string, List<string>> headers, bool responseBodyWasAutoDecoded)
        {
            WebHeaderCollection collection = new WebHeaderCollection();
            if (headers == null)
            {
                return collection;
            }

            foreach (KeyValuePair<string, List<string>> header in headers)
            {
                if (ShouldSkipResponseHeader(header.Key, responseBodyWasAutoDecoded))
                {
                    continue;
                }

                foreach (string value in header.Value)
                {
                    try
                    {
                        collection.Add(header.Key, value);
                    }
                    catch (ArgumentException)
                    {
                        // Headers the collection rejects are skipped.
                    }
                }
            }

            return collection;
        }

        private static bool ShouldSkipResponseHeader(string headerName, bool responseBodyWasAutoDecoded)
        {
            // Same rule as in PqcHttpHandler: the encoding and length headers are dropped only
            // when the client decoded the body.
            if (!responseBodyWasAutoDecoded || string.IsNullOrWhiteSpace(headerName))
            {
                return false;
            }

            return string.Equals(headerName, "Content-Encoding", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(headerName, "Content-Length", StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class TaskToApm
    {
        internal static IAsyncResult Begin<TResult>(Task<TResult> task, AsyncCallback callback, object state)
        {
            // The state object becomes the task's AsyncState, so the returned task serves as the
            // IAsyncResult that APM callers expect.
            TaskCompletionSource<TResult> bridge = new TaskCompletionSource<TResult>(state);
            // The continuation runs on the default scheduler whether the task succeeded, failed or
            // was cancelled.
            task.ContinueWith(completedTask =>
            {
                CompleteTask(completedTask, bridge, callback);
            }, TaskScheduler.Default);

            return bridge.Task;
        }

        internal static TResult End<TResult>(IAsyncResult asyncResult)
        {
            // GetResult rethrows the first exception unwrapped rather than as an
            // AggregateException.
            return ((Task<TResult>)asyncResult).GetAwaiter().GetResult();
        }

        private static void CompleteTask<TResult>(Task<TResult> completedTask, TaskCompletionSource<TResult> bridge, AsyncCallback callback)
        {
            if (completedTask.IsFaulted)
            {
                // All inner exceptions are moved over, unwrapped from the original
                // AggregateException.
                bridge.TrySetException(completedTask.Exception.InnerExceptions);
            }
            else if (completedTask.IsCanceled)
            {
                bridge.TrySetCanceled();
            }
            else
            {
                bridge.TrySetResult(completedTask.Result);
            }

            // The callback runs only after the bridge task has completed, so calling End inside it
            // returns without blocking.
            callback?.Invoke(bridge.Task);
        }
    }
}
