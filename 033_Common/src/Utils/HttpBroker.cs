/*
 * Posts a string body to a URL through the system proxy and reports only the HTTP status code.
 * HttpStatusCode.Unused signals that no response was obtained, either because the URL was rejected
 * up front or because the request threw.
 */
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Utils
{
    public class HttpBroker : IHttpBroker
    {
        public async Task<HttpStatusCode> MakePostRequestAsync(Uri url, string content, CancellationToken cancellationToken)
        {
            if (url == null || string.IsNullOrWhiteSpace(url.AbsolutePath))
            {
                Logger.Error("Invalid url(internal error)");
                return HttpStatusCode.Unused;
            }

            try
            {
                // A new handler and client are built for every call and disposed with the
                // response. Empty or whitespace content is sent as a POST with no body.
                using (var handler = new HttpClientHandler())
                {
                    handler.Proxy = WebRequest.GetSystemWebProxy();
                    using (var client = new HttpClient(handler))
                    using (var response = string.IsNullOrWhiteSpace(content) ? await client.PostAsync(url, null, cancellationToken) :
                        await client.PostAsync(url, new StringContent(content), cancellationToken))
                    {
                        return response.StatusCode;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Http request error: " + e.Message);
            }

            return HttpStatusCode.Unused;
        }
    }
}
