using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using GarneVel.Utilities;
using GarneVel.Utilities.COM;
using Newtonsoft.Json;

namespace GarneVel.InjectionObject.Components
{
    /// <summary>
    /// vantageAPI.HttpClient: HTTP GET and POST for the web UI (only with the user's internet consent). The POST body
    /// is an HttpRequestContent JSON (data, unicodeEncoding 0 UTF-8 / 1 UTF-16LE / 2 UTF-16BE, contentType); the
    /// callback gets the response text, the error callback the failure.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class HttpClientWrapper
    {
        private static readonly HttpClient Client = new HttpClient();

        public void GetAsync(string url, object callback, object errorCallback)
        {
            Send(() => Client.GetAsync(url), callback, errorCallback);
        }

        public void PostAsync(string url, string contentJson, object callback, object errorCallback)
        {
            var content = JsonConvert.DeserializeObject<HttpRequestContent>(contentJson ?? "{}") ?? new HttpRequestContent();
            var encoding = content.UnicodeEncoding == 1 ? Encoding.Unicode
                : content.UnicodeEncoding == 2 ? Encoding.BigEndianUnicode : Encoding.UTF8;
            Send(() => Client.PostAsync(url, new StringContent(content.Data ?? string.Empty, encoding,
                content.ContentType ?? "application/json")), callback, errorCallback);
        }

        private static async void Send(Func<Task<HttpResponseMessage>> send, object callback, object errorCallback)
        {
            try
            {
                if (!CtaTagDetector.UserAgreeInternet)
                {
                    throw new InvalidOperationException("Not Allowed to connect to internet!");
                }
                using var response = await send();
                var text = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    COMHelper.InvokeJsCallBack(callback, text);
                }
                else
                {
                    COMHelper.InvokeJsCallBack(errorCallback, $"{(int)response.StatusCode} {response.ReasonPhrase}");
                }
            }
            catch (Exception ex)
            {
                COMHelper.InvokeJsCallBack(errorCallback, ex.Message);
            }
        }
    }
}
