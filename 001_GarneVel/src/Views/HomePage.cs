using System.Threading;
using System.Windows.Controls;
using GarneVel.InjectionObject;
using GarneVel.InjectionObject.Components.RpcClients;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GarneVel.Views
{
    /// <summary>
    /// The main window's page: the web UI (RouteRoot) in a WebView2 with the host objects vantageAPI and
    /// vantageRpcClient. The web UI's Shell.ExitProgram and ActiveNewPopWindow reach the main window through
    /// CloseAppHandler and ActiveNewWindowHandler. (WPF page: compiles here, does not run.)
    /// </summary>
    public class HomePage : Page
    {
        public VantageWebView2 webView;

        /// <summary>The popup's WebView2, when the web UI has opened one (disposed with the page).</summary>
        public WebView2 newwebview2;

        private string _url;

        public HomePage()
        {
            webView = new VantageWebView2();
            Content = webView;
            webView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;
            Loaded += async (_, _) =>
            {
                try
                {
                    await webView.EnsureCoreWebView2Async();
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("HomePage webview initialization failed. ErrMsg: " + ex.Message);
                    WebViewInitializedEvent.Set();
                }
            };
            var shell = VantageAPI.Instance.Shell;
            shell.CloseApp = arg => CloseAppHandler?.Invoke(this, arg);
            shell.ActiveNewWindow = name => ActiveNewWindowHandler?.Invoke(this, name);
        }

        public event EventHandler<object> CloseAppHandler;

        public event EventHandler<object> ActiveNewWindowHandler;

        /// <summary>Set once the WebView2 has finished initialising (or failed to).</summary>
        public ManualResetEvent WebViewInitializedEvent { get; } = new ManualResetEvent(false);

        public string Url
        {
            get => _url;
            set
            {
                _url = value;
                if (!string.IsNullOrWhiteSpace(_url) && webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.Navigate(_url);
                }
            }
        }

        public void FreeHomePageResource()
        {
            var shell = VantageAPI.Instance.Shell;
            shell.CloseApp = null;
            shell.ActiveNewWindow = null;
            webView.Destroy();
            try
            {
                webView.Stop();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Stop home webview failed. " + ex.Message);
            }
        }

        private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                if (!e.IsSuccess)
                {
                    LogUtil.Logger.Error("HomePage webview initialization failed. ErrMsg: " + e.InitializationException?.Message);
                    return;
                }
                webView.CoreWebView2.AddHostObjectToScript("vantageAPI", VantageAPI.Instance);
                webView.CoreWebView2.AddHostObjectToScript("vantageRpcClient", new VantageRpcClientWrapper());
                if (!string.IsNullOrWhiteSpace(_url))
                {
                    webView.CoreWebView2.Navigate(_url);
                }
            }
            finally
            {
                WebViewInitializedEvent.Set();
            }
        }
    }
}
