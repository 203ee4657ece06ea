// Stand-in for the WebView2 runtime: the browser environment, whose user-data folder is created when it is made.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null)
        {
            return Task.Run(() =>
            {
                var folder = Path.GetFullPath(userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    AppDomain.CurrentDomain.FriendlyName + ".WebView2"));
                Directory.CreateDirectory(Path.Combine(folder, "EBWebView"));
                return new CoreWebView2Environment();
            });
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
            => new CoreWebView2WebResourceResponse();
    }

    public class CoreWebView2EnvironmentOptions
    {
    }
}
