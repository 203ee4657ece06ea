using System;
using System.IO;
using System.Windows.Forms;
using Evritra.VantageService.Utilities;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using ObnoRo.Config;
using ObnoRo.Utilities;

namespace ObnoRo.UserControls
{
    /// <summary>
    /// The widget's web view: its own user-data folder, the request interceptor on the UI's route, events
    /// handed to the page as web messages; Failed is raised when the browser cannot start.
    /// </summary>
    public class WidgetWebView2 : UserControl
    {
        public static readonly string UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Evritra\Vantage\AddinData\AlraNix\EBWebView");

        private readonly Microsoft.Web.WebView2.WinForms.WebView2 _webView = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };

        public WidgetWebView2()
        {
            Controls.Add(_webView);
        }

        public event EventHandler Failed;

        public CoreWebView2 CoreWebView2 => _webView.CoreWebView2;

        public async void Navigate(string url)
        {
            try
            {
                var environment = await CoreWebView2Environment.CreateAsync(null, UserDataFolder);
                await _webView.EnsureCoreWebView2Async(environment);
                var core = _webView.CoreWebView2;
                core.AddWebResourceRequestedFilter(ConfigAgent.RouteRoot + "*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += (sender, args) => WebView2RequestInterceptor.GetInstance().OnWebResourceRequested(core, args);
                core.Navigate(url);
                LogUtil.Logger.Info("Widget web view navigates to " + url);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Widget web view failed to start: " + ex.Message);
                Failed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void PostEvent(string name, string payload)
        {
            if (!IsHandleCreated)
            {
                LogUtil.Logger.Warn($"Widget event {name} came before the web view: not shown.");
                return;
            }

            BeginInvoke(new Action(() => CoreWebView2?.PostWebMessageAsJson(new JObject { ["name"] = name, ["payload"] = payload }.ToString())));
        }
    }
}
