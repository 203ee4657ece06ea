/*
 * Sends each HttpRequestMessage through its own PqcCurlClient instead of the platform network
 * stack. SendAsync reads the whole request body into memory and resolves a proxy. With UseProxy
 * false no proxy is used; otherwise it takes the explicit Proxy, or the system proxy looked up
 * under Impersonation, and DefaultProxyCredentials can fill in missing credentials. A fresh client
 * is then configured with URI, proxy, method, post-quantum curves, headers and body. Its blocking
 * Perform runs on the thread pool while response chunks collect in a memory buffer. Afterwards
 * diagnostics are raised and the client's status, headers and buffered body become an
 * HttpResponseMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using GarneVel.Net.Pqc.Internal;

namespace GarneVel.Net.Pqc
{
    public class PqcHttpHandler : HttpMessageHandler
    {
        /// <summary>
        /// Set by Dispose and checked at the start of SendAsync, so a disposed handler throws
        /// ObjectDisposedException instead of starting a transfer.
        /// </summary>
        private bool _disposed;
        public IWebProxy Proxy { get; set; }
        /// <summary>
        /// When false, ResolveProxy returns Disabled at once and neither Proxy nor the system proxy
        /// is consulted.
        /// </summary>
        public bool UseProxy { get; set; } = true;

        /// <summary>
        /// Used only when Proxy is null, as the scope handed to the system proxy lookup.
        /// </summary>
        public EnterImpersonationScope Impersonation { get; set; }

        /// <summary>
        /// Applied only to a proxy that has no credentials of its own, by wrapping it in
        /// DelegatingWebProxy.
        /// </summary>
        public ICredentials DefaultProxyCredentials { get; set; }

        /// <summary>
        /// Optional diagnostics hook that receives the effective proxy and server
        /// address observed by <see cref="PqcCurlClient"/>.
        /// </summary>
        public Action<PqcRequestDiagnostics> RequestDiagnostics { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            ThrowIfDisposed();
            cancellationToken.ThrowIfCancellationRequested();

            // The client takes the body as one byte array, so content is fully buffered before the
            // transfer; null when the request has no content.
            byte[] requestBody = await ReadRequestBodyAsync(request).ConfigureAwait(false);
            PqcResolvedProxy resolvedProxy = ResolveProxy(request.RequestUri);

            using (PqcCurlClient client = BuildClient(request, requestBody, resolvedProxy))
            using (MemoryStream responseBuffer = new MemoryStream())
            {
                // Every chunk is appended, so the entire response body sits in memory before the
                // message is built.
                client.SetDataHandler(chunk => responseBuffer.Write(chunk, 0, chunk.Length));

                // Perform blocks, so it runs on a pool thread; the token can stop the task only
                // before Perform begins.
                await Task.Run(() => ExecuteRequest(client, cancellationToken), cancellationToken).ConfigureAwait(false);

                // A cancellation that arrives while Perform runs is honoured here, and the already
                // received response is discarded.
                cancellationToken.ThrowIfCancellationRequested();
                // Runs inside the using block because the diagnostics read ServerIpAddress and
                // ServerPort from the client before it is disposed.
                RaiseDiagnostics(request.RequestUri, resolvedProxy, client);
                return CreateResponseMessage(request, client, responseBuffer.ToArray());
            }
        }

        protected override void Dispose(bool disposing)
        {
            _disposed = true;
            base.Dispose(disposing);
        }

        private static async Task<byte[]> ReadRequestBodyAsync(HttpRequestMessage request)
        {
            if (request.Content == null)
            {
                return null;
            }

            return await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        private void RaiseDiagnostics(Uri requestUri, PqcResolvedProxy proxy, PqcCurlClient client)
        {
            // Read into a local once so the null check and the call see the same delegate even if
            // the property changes meanwhile.
            Action<PqcRequestDiagnostics> handler = RequestDiagnostics;
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(new PqcRequestDiagnostics(
                    requestUri,
                    proxy != null && proxy.IsEnabled ? proxy.ProxyAddress : null,
                    client.ServerIpAddress,
                    client.ServerPort));
            }
            catch
            {
                // Diagnostics must not affect the HTTP transport.
            }
        }

        private PqcCurlClient BuildClient(
            HttpRequestMessage request,
            byte[] requestBody,
            PqcResolvedProxy resolvedProxy)
        {
            // If any configuration step throws, the client is disposed here, because the caller's
            // using block never receives it.
            PqcCurlClient client = new PqcCurlClient();
            try
            {
                client.SetRequestUri(request.RequestUri, request.Version);
                client.ConfigureProxy(resolvedProxy);
                client.SetMethod(request.Method.Method);
                // Every request uses PqcCurlClient.DefaultCurves; the handler offers no
                // per-request choice of curves.
                client.EnablePostQuantumMode(PqcCurlClient.DefaultCurves);
                CopyRequestHeaders(request, client);

                if (ShouldAttachBody(request.Method.Method, requestBody))
                {
                    client.SetRequestBody(requestBody);
                }

                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        private PqcResolvedProxy ResolveProxy(Uri requestUri)
        {
            if (!UseProxy)
            {
                return PqcResolvedProxy.Disabled;
            }

            // An explicit Proxy is wrapped as well, so DefaultProxyCredentials also covers it when
            // it carries no credentials.
            IWebProxy effectiveProxy = WrapProxyWithDefaultCredentials(Proxy);
            if (effectiveProxy == null)
            {
                // The wrapping method is passed along so the resolver can apply the same
                // default-credential rule to the system proxy it finds.
                return PqcProxyResolver.ResolveSystem(
                    requestUri,
                    Impersonation,
                    WrapProxyWithDefaultCredentials,
                    null);
            }

            return PqcProxyResolver.Resolve(requestUri, effectiveProxy);
        }

        private IWebProxy WrapProxyWithDefaultCredentials(IWebProxy proxy)
        {
            // Returns the proxy unchanged when it is null, when no default credentials are set, or
            // when it has its own credentials, which therefore take precedence.
            if (proxy == null || DefaultProxyCredentials == null || proxy.Credentials != null)
            {
                return proxy;
            }

            return new DelegatingWebProxy(proxy, DefaultProxyCredentials);
        }

        /// <summary>
        /// Sends request headers, then content headers such as Content-Type, one AddRequestHeader
        /// call per value; Content-Length is left out of both.
        /// </summary>
        private static void CopyRequestHeaders(HttpRequestMessage request, PqcCurlClient client)
        {
            foreach (KeyValuePair<string, IEnumerable<string>> header in request.Headers)
            {
                if (ShouldSkipRequestHeader(header.Key))
                {
                    continue;
                }

                foreach (string value in header.Value)
                {
                    client.AddRequestHeader(header.Key, value);
                }
            }

            if (request.Content == null)
            {
                return;
            }

            foreach (KeyValuePair<string, IEnumerable<string>> header in request.Content.Headers)
            {
                if (ShouldSkipRequestHeader(header.Key))
                {
                    continue;
                }

                foreach (string value in header.Value)
                {
                    client.AddRequestHeader(header.Key, value);
                }
            }
        }

        /// <summary>
        /// A non-empty body is always attached; an empty or missing one is still passed for POST,
        /// PUT, PATCH and DELETE. Example: a POST without content calls SetRequestBody(null), while
        /// a GET without content sets no body.
        /// </summary>
        private static bool ShouldAttachBody(string method, byte[] requestBody)
        {
            if (requestBody != null && requestBody.Length > 0)
            {
                return true;
            }

            return string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(method, "PUT", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(method, "PATCH", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(method, "DELETE", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ShouldSkipRequestHeader(string headerName)
        {
            return string.Equals(headerName, "Content-Length", StringComparison.OrdinalIgnoreCase);
        }

        private static void ExecuteRequest(PqcCurlClient client, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            client.Perform();
        }

        private static HttpResponseMessage CreateResponseMessage(HttpRequestMessage request, PqcCurlClient client, byte[] responseBody)
        {
            // A status of zero or below becomes 200 OK; for example ResponseStatusCode 0 yields
            // 200.
            int statusCode = client.ResponseStatusCode > 0 ? (int)client.ResponseStatusCode : (int)HttpStatusCode.OK;

            // When the client reports an effective URI, it overwrites the request's RequestUri, so
            // callers see the address the client ended on.
            if (client.EffectiveRequestUri != null)
            {
                request.RequestUri = client.EffectiveRequestUri;
            }

            HttpResponseMessage response = new HttpResponseMessage((HttpStatusCode)statusCode)
            {
                RequestMessage = request,
                Version = client.ResponseProtocolVersion ?? HttpVersion.Version11,
                Content = new ByteArrayContent(responseBody ?? Array.Empty<byte>())
            };

            if (!string.IsNullOrWhiteSpace(client.ResponseReasonPhrase))
            {
                response.ReasonPhrase = client.ResponseReasonPhrase;
            }

            foreach (KeyValuePair<string, List<string>> header in client.ResponseHeaders)
            {
                if (ShouldSkipResponseHeader(header.Key, client.ResponseBodyWasAutoDecoded))
                {
                    continue;
                }

                foreach (string value in header.Value)
                {
                    // Headers HttpResponseHeaders refuses, such as Content-Type, go to the content
                    // headers instead; a header both collections refuse is dropped silently.
                    if (!response.Headers.TryAddWithoutValidation(header.Key, value))
                    {
                        response.Content.Headers.TryAddWithoutValidation(header.Key, value);
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// When the client decoded the body itself, Content-Encoding and Content-Length would
        /// describe the encoded bytes, so both are dropped to match the decoded buffer.
        /// </summary>
        private static bool ShouldSkipResponseHeader(string headerName, bool responseBodyWasAutoDecoded)
        {
            if (!responseBodyWasAutoDecoded || string.IsNullOrWhiteSpace(headerName))
            {
                return false;
            }

            return string.Equals(headerName, "Content-Encoding", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(headerName, "Content-Length", StringComparison.OrdinalIgnoreCase);
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(PqcHttpHandler));
            }
        }

        /// <summary>
        /// Adds credentials to another proxy while forwarding GetProxy and IsBypassed to it
        /// unchanged.
        /// </summary>
        private sealed class DelegatingWebProxy : IWebProxy
        {
            private readonly IWebProxy _innerProxy;
            private ICredentials _credentials;

            internal DelegatingWebProxy(IWebProxy innerProxy, ICredentials credentials)
            {
                _innerProxy = innerProxy ?? throw new ArgumentNullException(nameof(innerProxy));
                _credentials = credentials;
            }

            public ICredentials Credentials
            {
                get => _credentials;
                set => _credentials = value;
            }

            public Uri GetProxy(Uri destination)
            {
                return _innerProxy.GetProxy(destination);
            }

            public bool IsBypassed(Uri host)
            {
                return _innerProxy.IsBypassed(host);
            }
        }
    }

    /// <summary>
    /// Handed to RequestDiagnostics after each completed transfer; ProxyAddress is null when no
    /// proxy was in effect.
    /// </summary>
    public sealed class PqcRequestDiagnostics
    {
        internal PqcRequestDiagnostics(Uri requestUri, string proxyAddress, string serverIpAddress, int serverPort)
        {
            RequestUri = requestUri;
            ProxyAddress = proxyAddress;
            ServerIpAddress = serverIpAddress;
            ServerPort = serverPort;
        }

        public Uri RequestUri { get; }

        public string ProxyAddress { get; }

        public string ServerIpAddress { get; }

        public int ServerPort { get; }
    }
}
