/*
 * Forwards JSON messages from plugins to the page hosted in the main WebView2. The post is
 * dispatched through VantageUiDispatcher at Normal priority.
 */
using ElbeVo.Interfaces.Interfaces.ShellInterfaces;
using GarneVel.Dependency;
using System.Windows.Threading;

namespace GarneVel.Services;

public class ShellMessageService : IShellMessageService
{
    public void WebViewPostMessage(string json)
    {
        VantageUiDispatcher.Run(() =>
        {
            // The message is dropped without error when the application, its main window, the
            // WebView2 control or its CoreWebView2 is not yet available.
            if (System.Windows.Application.Current == null || System.Windows.Application.Current.MainWindow == null) { return; }
            if (App.WebView2 == null || App.WebView2.CoreWebView2 == null) return;
            App.WebView2.CoreWebView2.PostWebMessageAsString(json);
        }, priority: DispatcherPriority.Normal);
    }

}
