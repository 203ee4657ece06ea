/*
 * A WebClient that sends https addresses through PqcWebRequest and leaves every other scheme to
 * the base WebClient. For https it gives each new request the client's Impersonation,
 * RequestDiagnostics, Credentials, a Proxy that was changed from the default, and its own copy of
 * the headers.
 */
using System;
using System.Net;

namespace GarneVel.Net.Pqc
{
    public class PqcWebClient : WebClient
    {
        private int _offset;

        public PqcWebClient()
        {
        }

        public PqcWebClient(EnterImpersonationScope enterImpersonationScope)
        {
            Impersonation = enterImpersonationScope;
        }

        protected PqcWebClient(int offset)
        {
            _offset = offset;
        }

        public EnterImpersonationScope Impersonation { get; set; }

        public Action<PqcRequestDiagnostics> RequestDiagnostics { get; set; }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Header name must not be blank.", nameof(name));
            WebHeaderCollection headers = Headers;
            // Headers may be null, so a collection is created and stored before the first header
            // is set.
            if (headers == null)
            {
                headers = new WebHeaderCollection();
                Headers = headers;
            }

            // The indexer replaces any earlier value for the name instead of adding a second one.
            headers[name] = value;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            if (address == null) throw new ArgumentNullException(nameof(address));

            // Scheme comparison ignores case, so "HTTPS" also takes this path.
            if (string.Equals(address.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                PqcWebRequest request = new PqcWebRequest(address, Impersonation)
                {
                    RequestDiagnostics = RequestDiagnostics
                };
                request.Credentials = Credentials;
                // Left unset, the request looks up the system proxy through Impersonation.
                if (Proxy != WebRequest.DefaultWebProxy) request.Proxy = Proxy;
                CopyRequestHeaders(request, Headers);
                return request;
            }

            return base.GetWebRequest(address);
        }

        /// <summary>
        /// Copies into a fresh collection, so later changes to the client's Headers do not reach a
        /// request already created; blank keys and keys without values are skipped.
        /// </summary>
        private static void CopyRequestHeaders(PqcWebRequest request, WebHeaderCollection headers)
        {
            if (request == null || headers == null || headers.Count == 0)
            {
                return;
            }

            WebHeaderCollection clientRequestHeaders = new WebHeaderCollection();
            foreach (string key in headers.AllKeys ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(key)) continue;

                string[] values = headers.GetValues(key);
                if (values == null) continue;
                foreach (string value in values)
                {
                    clientRequestHeaders.Add(key, value);
                }
            }

            request.Headers = clientRequestHeaders;
        }
    }
}
