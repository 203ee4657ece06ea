/*
 * Exposes the WebView2 control, user agent getters and a suffix setter; all three methods are
 * logged with their arguments and results.
 */
using ElbeVo.Interfaces.AopUtils;
using Microsoft.Web.WebView2.Wpf;

namespace ElbeVo.Interfaces.Interfaces.ShellInterfaces;

public interface IWebViewService
{
    WebView2 WebView { get; }

    [Aop(true, true, false, false)]
    string GetUserAgentData();

    [Aop(true, true, false, false)]
    string GetBaiyingUesrAgent();

    [Aop(true, true, true, true)]
    bool SetBaiyingUesrAgentSuffix(string suffix);
}
