/*
 * Host service that posts a JSON string message to the webview.
 */
using ElbeVo.Interfaces.AopUtils;
using ElbeVo.Interfaces.Models;

namespace ElbeVo.Interfaces.Interfaces.ShellInterfaces;

public interface IShellMessageService
{
    [Aop]
    void WebViewPostMessage(string json);
}
