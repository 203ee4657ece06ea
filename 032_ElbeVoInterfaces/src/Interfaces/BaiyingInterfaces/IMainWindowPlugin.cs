/*
 * Main window hooks that a plugin implements, covering load, state changes, closing, tray context
 * menu actions and activation. The Aop attributes on the members set how much the logging proxy
 * records for each call.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ElbeVo.Interfaces.AopUtils;
using ElbeVo.Interfaces.Models;

namespace ElbeVo.Interfaces.Interfaces.BaiyingInterfaces;

/// <summary>
/// 主窗口插件
/// </summary>
public interface IMainWindowPlugin
{
    /// <summary>
    /// Arguments and result are not logged, but the method name is logged before and after the
    /// call.
    /// </summary>
    [Aop(false)]
    PluginResult<object> MainWindowLoaded(object sender, RoutedEventArgs e);

    /// <summary>
    /// The default attribute logs both arguments and results.
    /// </summary>
    [Aop]
    PluginResult<object> HandleWindowStateChange(WindowState windowState);

    [Aop]
    PluginResult<object> WindowMinimized();

    [Aop]
    PluginResult<object> WindowMaximized();
    
    [Aop]
    PluginResult<object> MainWindowClosing();
    
    /// <summary>
    /// Every logging switch is off, so the proxy records nothing for this call.
    /// </summary>
    [Aop(false,false,false,false)]
    void OnButtonMouseOver();

    /// <summary>
    /// 杀死webview时的拦截状态
    /// </summary>
    public bool KillWebViewInterceptState { get; }
    
    /// <summary>
    /// 拦截窗口最小化事件
    /// </summary>
    public bool SizeToTrayInterceptState { get; }
    
    /// <summary>
    /// Logs only the method name, not the window argument.
    /// </summary>
    [Aop(false,false,true,true)]
    void OnMainWindowInitialize(Window window);

    /// <summary>
    /// 计时器是否停止
    /// </summary>
    Task<PluginResult<bool>> IsFreezLBYTimer();
    /// <summary>
    /// 右键显示
    /// </summary>
    PluginResult<object> OpenContextMenu();
    /// <summary>
    /// 右键设置
    /// </summary>
    PluginResult<object> SettingContextMenu();
    /// <summary>
    /// 右键退出
    /// </summary>
    PluginResult<object> ExitContextMenu();
    
    /// <summary>
    /// 激活主程序，这时无法检查插件的单例状态
    /// </summary>
    Task<InterceptResult<object>> ActivatedMainWindow(string args);

    /// <summary>
    /// webapp加载完成事件，当webview没有杀死时记录webapp完成事件，提供当内部插件监听webview load事件时，webap已经加载完成的问题
    /// </summary>
    Action OnWebAppLoaded { get; set; }
}
