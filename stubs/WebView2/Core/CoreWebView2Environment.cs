// Stand-in for the WebView2 runtime: the browser environment, whose user-data folder is created when it is made.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string browserExecutableFolder, string userDataFolder)
        {
            BrowserExecutableFolder = browserExecutableFolder;
            UserDataFolder = userDataFolder;
        }

        public string BrowserVersionString => "0.0.0.0";

        public string UserDataFolder { get; }

        internal string BrowserExecutableFolder { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null)
        {
            return Task.Run(() =>
            {
                var folder = Path.GetFullPath(userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    AppDomain.CurrentDomain.FriendlyName + ".WebView2"));
                Directory.CreateDirectory(Path.Combine(folder, "EBWebView"));
                return new CoreWebView2Environment(browserExecutableFolder, folder);
            });
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) => "0.0.0.0";

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
            => new CoreWebView2WebResourceResponse(Content, StatusCode, ReasonPhrase, Headers);
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
            Language = language;
        }

        public string AdditionalBrowserArguments { get; set; }

        public string Language { get; set; }
    }
}
