/*
 * Contract for a plugin that works with the WebView2 control. It injects an API object and adjusts
 * environment options and settings during setup. It also handles the control's events. Each member
 * returns a PluginResult that carries a status code and data, so success or failure can be read
 * per call. The event handlers take the same sender and event-args pairs as the WebView2 events
 * whose names they carry.
 */
using ElbeVo.Interfaces.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ElbeVo.Interfaces;

/// <summary>
/// webview 插件，这是一个单例对象
/// </summary>
public interface IWebViewPlugin
{
    /// <summary>
    /// 注入接口
    /// </summary>
    PluginResult<InjectDto> InjectShellApi(WebView2 webview);
    
    /// <summary>
    /// webview 的一些初始化函数
    /// </summary>
    PluginResult<object>  InitWebView();

    /// <summary>
    /// webview 初始化时注入的环境变量
    /// </summary>
    PluginResult<string> SetCoreWebView2EnvironmentOptions(string optionsStr);

    /// <summary>
    /// webview 初始化时注入的一些设置
    /// </summary>
    PluginResult<string> SetCoreWebView2Settings(CoreWebView2 webview);
    
    /// <summary>
    /// Signatures match the WebView2 event handlers, so a raised event's sender and arguments fit
    /// unchanged.
    /// </summary>
    PluginResult<object> WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e);
    PluginResult<object> CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e);
    PluginResult<object> CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e);
    PluginResult<object> CoreWebView2_FrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e);
    PluginResult<object> CoreWebView2_DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e);
    PluginResult<object> CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs args);
    PluginResult<object> CoreWebView2_WebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e);
    PluginResult<object> CoreWebView2_ContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs args);
    PluginResult<object> CoreWebView2_FrameCreated(object sender, CoreWebView2FrameCreatedEventArgs e);
    PluginResult<object> CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e);
    PluginResult<object> WebView_MessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e);
    PluginResult<object> WebView_PermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e);

    /// <summary>
    /// The NewWindowRequested arguments expose Handled and NewWindow, which let a handler decide
    /// how the new window opens.
    /// </summary>
    PluginResult<object> WebView_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e);
}
