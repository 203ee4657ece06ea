/*
 * Host service exposing the main WPF window and operations on it: show, initialize, title bar,
 * window state, webview kill intercept and add-in update.
 */
using System.Windows;
using ElbeVo.Interfaces.AopUtils;

namespace ElbeVo.Interfaces.Interfaces.ShellInterfaces;

public interface IMainWindowService
{
    Window MainWindow { get; }

    void Show();
    /// <summary>
    /// 主窗口初始化
    /// </summary>
    void Initialize();
    /// <summary>
    /// 设置标题栏
    /// </summary>
    /// <param name="contentControl">标题栏占位符</param>
    [Aop(false,false,true,false)]
    void SetTitleBar(UIElement contentControl);

    void SetKillWebViewIntercept(bool isIntercept);

    /// <summary>
    /// Only the method name is logged before the call, and nothing after it.
    /// </summary>
    [Aop(false,false,true,false)]
    void SetWindowState(WindowState windowState);

    [Aop(true, true, true, true)]
    void UpdateAddin();
}
