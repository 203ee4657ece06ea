/*
 * Exposes the shell's WebView2 control and its user-agent data to plugins as a singleton service.
 */
using ElbeVo.Interfaces.AopUtils;
using Microsoft.Web.WebView2.Wpf;

namespace ElbeVo.Interfaces.Interfaces.ShellInterfaces;

public interface IWebViewService : ISingletonService
{
    public WebView2? WebView { get; }
    public string GetBaiyingUesrAgent();
    public string GetUserAgentData();
    /// <summary>
    /// Returns whether the suffix was accepted.
    /// </summary>
    public bool SetBaiyingUesrAgentSuffix(string suffix);
}
