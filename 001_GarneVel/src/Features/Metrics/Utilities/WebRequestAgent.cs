/*
 * Posts content to a URL with a new HttpClient that uses the system default proxy, and returns the
 * outcome as a pair of text and status code. A null URL throws. Any other failure is logged and
 * returns empty text, including when the user has not agreed to internet use. The status code is
 * the one already read, or -1 if no response arrived.
 */
using Evritra.VantageService.Utilities;
using GarneVel.Utilities;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GarneVel.Features.Metrics.Utilities
{
    class WebRequestAgent : IWebRequestAgent
    {
        public async Task<Tuple<string, int>> PostAsync(Uri url, StringContent content, CancellationToken cancellationToken)
        {
            if (url == null || string.IsNullOrWhiteSpace(url.AbsolutePath))
            {
                throw new System.ArgumentNullException($"PostAsync requires valid Uri {url}");
            }

            string responseText = string.Empty;
            // -1 means no HTTP response was received. It stays -1 when internet consent is missing
            // or when the post throws before a response.
            int statusCode = -1;
            try
            {
                if (CtaTagDetector.UserAgreeInternet == false)
                {
                    throw new Exception("Not Allowed to connect to internet!");
                }

                using (HttpClientHandler handler = new HttpClientHandler())
                using (var client = new HttpClient(handler))
                {
                    handler.Proxy = WebRequest.DefaultWebProxy;
                    using (var response = await client.PostAsync(url, content, cancellationToken))
                    {
                        statusCode = (int)response.StatusCode;
                        if (response.IsSuccessStatusCode)
                        {
                            // On success the returned text is the reason phrase, not the response
                            // body. A failing status returns empty text along with the real code.
                            responseText = response.ReasonPhrase;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Metrics:WebRequestAgent: : PostAsync exception " + ex.Message);
                responseText = string.Empty;
            }

            return new Tuple<string, int>(responseText, statusCode);
        }
    }
}
