/*
 * Exposes the app's WebView2 control and the user-agent helpers to plugins through static state on
 * App and WebView2DevToolsProtocolHelper.
 */
using ElbeVo.Interfaces.Interfaces.ShellInterfaces;
using GarneVel.Utilities;
using Microsoft.Web.WebView2.Wpf;

namespace GarneVel.Services;

internal class WebViewService : IWebViewService
{
    public WebView2? WebView
    {
        // Returns App.WebView2 as is, which is null before the control exists.
        get { return App.WebView2 == null ? null: App.WebView2; }
    }

    public string GetBaiyingUesrAgent()
    {
        return WebView2DevToolsProtocolHelper.GetBaiyingUesrAgent();
    }

    public string GetUserAgentData()
    {
        return WebView2DevToolsProtocolHelper.GetUserAgentData();
    }

    public bool SetBaiyingUesrAgentSuffix(string suffix)
    {
        // The suffix is stored on the static helper property and true is always returned.
        WebView2DevToolsProtocolHelper.BaiyingUserAgentSuffix = suffix;
        return true;
    }
}
