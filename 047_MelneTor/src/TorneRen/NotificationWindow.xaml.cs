/*
 * Hosts a WebView2 page that shows issue notifications in a borderless WPF window, kept as one
 * shared instance through GetInstance and ClearInstance. The constructor points WidgetApp.MainWnd
 * at itself, so WebMessageHandler acts on this window. Loaded creates the WebViewManager, hooks
 * navigation completion and registers the page's message handler. Issue JSON that arrives before a
 * navigation succeeds is buffered in _messages and flushed by CoreWebView2_NavigationCompleted. A
 * "drag" message from the page calls StartDrag, which captures the mouse and moves the window by
 * cursor deltas until a mouse-up, a lost capture or the ten-second timer calls StopDrag.
 */
using MelneTor;
using MelneTor.InjectionObject.Components;
using MelneTor.Utils;
using MachineFixNotificationWindow;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using WidgetShared;

namespace TorneRen;
/// <summary>
/// Interaction logic for NotificationWindow.xaml
/// </summary>
public partial class NotificationWindow : Window
{
    private WebViewManager _webViewManager;
    private static NotificationWindow _instance;

    /// <summary>
    /// The false argument is the task's AsyncState, not a result. The task stays pending until
    /// CoreWebView2_NavigationCompleted sets true or false, so anything awaiting it waits for the
    /// first navigation to end.
    /// </summary>
    private readonly TaskCompletionSource<bool> _navigationTcs = new TaskCompletionSource<bool>(false);
    /// <summary>
    /// This is set only after a successful navigation. While it is false, AddOrUpdateIssueAsync
    /// queues into _messages instead of posting.
    /// </summary>
    private bool _is_navigation_complete = false;
    private List<string> _messages = new List<string>();

    // 坐标转换相关
    private bool _isDraggingFromWeb = false;
    private double _dragStartLeft;
    private double _dragStartTop;
    private int _dragStartScreenX;
    private int _dragStartScreenY;

    // 增加更精确的拖拽状态跟踪
    private bool _isDragging = false;
    /// <summary>
    /// Both points are in WPF logical units: the window's Left/Top and the cursor converted by
    /// GetMouseScreenPosition. Their differences can therefore be added to Left/Top directly.
    /// </summary>
    private Point _dragStartWindowLocation;
    private Point _dragStartMouseScreenPoint;
    private System.Threading.Timer _dragTimeoutTimer = null;
    /// <summary>
    /// This is the upper bound on one drag. If no mouse-up or capture loss arrives within this
    /// time, OnDragTimeout ends the drag.
    /// </summary>
    private const int DRAG_TIMEOUT_MS = 10000; // ✅ 10秒超时保护
    /// <summary>
    /// Set by the Closed handler and checked by GetInstance, EnsureInitialized and ClearInstance,
    /// since a closed WPF window cannot be shown again.
    /// </summary>
    private bool _isClosed = false;
    private bool _isInitialized = false;
    public NotificationWindow()
    {
        InitializeComponent();
        // WebMessageHandler reads WidgetApp.MainWnd on every message, so the page's commands act
        // on the most recently constructed window.
        try
        {
            // 让 WidgetApp 的 MainWnd 指向此实例，以得到 App.MainWindow 引用
            WidgetApp.MainWnd = this;
        }
        catch { }

        // Mark window as closed when actually closed
        this.Closed += (s, e) => {
            _isClosed = true;
            Logger.Log(Logger.Level.Info, "[NotificationWindow] Closed event - marked as closed.");
        };
        // Ensure we can remove system menu & caption before the window is shown
        this.SourceInitialized += (s, e) =>
        {
            // 初次在窗口句柄可用时应用 DWM 属性
            ApplyDwmTransparentBorder();
            // These run once the native handle exists but before the window first appears, so the
            // frame changes are already in place when it is shown.
            RemoveSystemMenuAndCaptionButtons();
        };

        this.Loaded += async (s, e) =>
        {
            // The flag is set before InitializeWebViewAsync, so EnsureInitialized skips its
            // Show→Hide pass from now on, even if WebView setup later fails.
            _isInitialized = true;
            await InitializeWebViewAsync();
        };
        // The window starts hidden; WebMessageHandler shows it when the page sends a "show"
        // control message.
        this.Visibility = Visibility.Hidden;

        // This covers capture taken away by another element or window without a mouse-up, so
        // StopDrag still runs.
        this.LostMouseCapture += OnLostMouseCapture;
    }

    // 确保窗口已初始化
    public void EnsureInitialized()
    {
        // Loaded only fires once the window has been shown, so until then the WebView is never
        // created; the Show→Hide pass below forces it.
        if (!_isInitialized)
        {
            // A closed window cannot be shown again and a shutting-down dispatcher cannot run the
            // Show, so in both cases the method returns without doing anything.
            if (_isClosed || (this.Dispatcher != null && (this.Dispatcher.HasShutdownStarted || this.Dispatcher.HasShutdownFinished)))
            {
                Logger.Log(Logger.Level.Warn, "[EnsureInitialized] Window closed or dispatcher shutting down, skip initialization");
                return;
            }

            // 如果窗口还没有被加载的 UI 线程显示(Loaded)，则先执行一次短暂的布局+隐藏
            Logger.Log(Logger.Level.Info, "[EnsureInitialized] Window not yet loaded, performing Show→Hide to trigger WebView init");
            try
            {
                // The window is moved past VirtualScreenWidth before the brief Show below. A
                // failure here is ignored and the Show still happens.
                this.Left = SystemParameters.VirtualScreenWidth + 100;
                this.Top = SystemParameters.VirtualScreenTop + 100;
            }
            catch { }

            // 强制进入"显示路径"以触发 WebView 创建或初始化
            this.ShowActivated = false;
            // Setting ShowActivated to false keeps the brief Show from taking focus from the
            // foreground window.
            this.Visibility = Visibility.Hidden;

            Action showThenHide = () =>
            {
                if (_isClosed)
                {
                    Logger.Log(Logger.Level.Warn, "[EnsureInitialized] Aborting Show because window already closed");
                    return;
                }

                try
                {
                    this.Show();    // 在 UI 线程调用 Show()
                    // Show lets WPF raise Loaded, which runs InitializeWebViewAsync. Hide right
                    // after leaves the window hidden until the page asks to show it.
                    this.Hide();    // 立刻隐藏，保证只触发一次加载
                }
                catch (System.InvalidOperationException ioe)
                {
                    Logger.Log(Logger.Level.Warn, "[EnsureInitialized] Show failed (window may be closed): " + ioe.Message);
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.Level.Warn, "[EnsureInitialized] Unexpected error during Show→Hide: " + ex.Message);
                }
            };

            try
            {
                // Show and Hide must run on the window's own thread. From another thread the
                // action is sent there with Invoke, which waits for it to finish.
                if (this.Dispatcher != null && !this.Dispatcher.CheckAccess())
                    this.Dispatcher.Invoke(showThenHide);
                else
                    showThenHide();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Warn, "[EnsureInitialized] Dispatcher.Invoke failed: " + ex.Message);
            }
        }
    }

    private void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        // If drag in progress and capture lost, force stop drag.
        if (_isDragging)
        {
            Logger.Log(Logger.Level.Warn, "[OnLostMouseCapture] Mouse capture lost while dragging, forcing StopDrag");
            StopDrag();
        }
    }

    public async Task AddOrUpdateIssueAsync(string issueJson)
    {
        Logger.Log(Logger.Level.Info, "AddOrUpdateIssueAsync come issue: " + issueJson);
        try
        {
            // The method waits for the first navigation to finish either way. A failed navigation
            // completes the task with false instead of throwing, so the catch only covers
            // unexpected faults.
            await _navigationTcs.Task;
        }
        catch
        {
            // 导航失败也继续处理
        }
        Logger.Log(Logger.Level.Info, "AddOrUpdateIssueAsync " + issueJson);
        // If the manager is missing or no navigation has succeeded, the JSON is queued.
        // CoreWebView2_NavigationCompleted posts the queue on a successful navigation, so after a
        // failure it stays queued until a later navigation succeeds.
        if (_webViewManager == null || !_is_navigation_complete)
        {
            _messages.Add(issueJson);
            return;
        }

        // WebView2 must be called on the UI thread. When this method runs on another thread, the
        // post is marshaled with InvokeAsync and awaited.
        if (!this.Dispatcher.CheckAccess())
        {
            await this.Dispatcher.InvokeAsync(() =>
            {
                _webViewManager.PostMessageToWebView(issueJson);
            });
        }
        else
        {
            _webViewManager.PostMessageToWebView(issueJson);
        }
    }

    /// <summary>
    /// 清除所有问题（一次性操作）
    /// </summary>
    public void ClearAllIssues()
    {
        try
        {
            // The queue is dropped first, so issues sent before navigation completes are discarded
            // rather than shown. The page itself is told to clear only once it is ready.
            Logger.Log(Logger.Level.Info, "ClearAllIssues called");

            // ✅ 先清除消息队列
            _messages.Clear();

            // ✅ 如果 WebView 已就绪，发送清除命令
            if (_webViewManager != null && _is_navigation_complete)
            {
                // Invoke waits until ClearAllIssuesInWebView has run on the UI thread, so the
                // caller returns only after the clear has been issued.
                if (!this.Dispatcher.CheckAccess())
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        _webViewManager.ClearAllIssuesInWebView();
                    });
                }
                else
                {
                    _webViewManager.ClearAllIssuesInWebView();
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log(Logger.Level.Error, "Error clearing all issues: " + ex.Message);
        }
    }

    private void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        Logger.Log(Logger.Level.Info, $"[CoreWebView2_NavigationCompleted] Navigation completed: {e.IsSuccess}");
        
        // A failed navigation still completes _navigationTcs with false. Waiting
        // AddOrUpdateIssueAsync calls then resume and queue their messages.
        if (!e.IsSuccess)
        {
            Logger.Log(Logger.Level.Error, $"[CoreWebView2_NavigationCompleted] Navigation failed: {e.WebErrorStatus}");
            _navigationTcs.TrySetResult(false);
            return;
        }

        // From here on, AddOrUpdateIssueAsync posts directly instead of queuing.
        _is_navigation_complete = true;
        
        // ✅ 发送所有缓冲的消息
        foreach (var msg in _messages)
        {
            Logger.Log(Logger.Level.Info, $"[CoreWebView2_NavigationCompleted] Posting message: {msg}");
            _webViewManager.PostMessageToWebView(msg);
        }
        
        // Queued messages are posted in arrival order before the list is emptied. TrySetResult
        // then releases callers awaiting navigation; on any later navigation it has no effect.
        _messages.Clear();
        _navigationTcs.TrySetResult(true);
    }

    private async Task InitializeWebViewAsync()
    {
        try
        {
            // The method contains no await and runs synchronously. Any exception from setup is
            // logged and not rethrown.
            _webViewManager = new WebViewManager(webView, this);
            _webViewManager.Initialize(CoreWebView2_NavigationCompleted);
            _webViewManager.RegisterWebViewMessageHandler(WebMessageHandler.HandleWebViewMessage);
            
            Logger.Log(Logger.Level.Info, "[InitializeWebView] WebView initialized successfully");
        }
        catch (Exception ex)
        {
            Logger.Log(Logger.Level.Error, "[InitializeWebView] Error initializing WebView: " + ex.Message);
        }
    }

    /// <summary>
    /// 开始拖拽窗口
    /// 🔒 坐标转换：使用鼠标相对位置转换法
    /// GetCursorPos 返回物理像素坐标，WPF Window 使用逻辑坐标
    /// 拖拽时需要转换坐标系
    /// </summary>
    public void StartDrag()
    {
        Logger.Log(Logger.Level.Info, $"[StartDrag] Called, _isDragging={_isDragging}");
        
        // Repeated "drag" messages during a drag are ignored, so the handlers and timer are not
        // attached twice.
        if (_isDragging)
        {
            Logger.Log(Logger.Level.Warn, "[StartDrag] Already dragging, returning");
            return;
        }

        _isDragging = true;
        _dragStartWindowLocation = new Point(this.Left, this.Top);
        
        // ✅ 获取初始屏幕逻辑坐标（用弹出窗的 GetCursorPos）
        this._dragStartMouseScreenPoint = GetMouseScreenPosition();
        // The flag is set as soon as a drag starts, even if the window ends up where it began.
        WebMessageHandler._isMoved = true;
        
        Logger.Log(Logger.Level.Info, $"[StartDrag] Window position: ({this.Left}, {this.Top}), Mouse position: ({_dragStartMouseScreenPoint.X}, {_dragStartMouseScreenPoint.Y})");

        // ✅ 关键改变：自己捕获鼠标，而不是依赖 WebView
        bool captured = this.CaptureMouse();
        // The window captures the mouse itself, so its MouseMove and MouseUp handlers keep
        // receiving events when the cursor leaves the window.
        Logger.Log(Logger.Level.Info, $"[StartDrag] Mouse.Capture result: {captured}");
        
        // ✅ 使用真正的鼠标事件监听（而不是轮询）
        this.MouseMove += OnGlobalMouseMove;
        this.MouseUp += OnGlobalMouseUp;
        
        // ✅ 同时监听 WebView 的鼠标事件
        if (webView != null)
        {
            // This is a second mouse-up route for a release reported on the WebView. StopDrag
            // ignores whichever call comes second.
            webView.MouseLeftButtonUp += WebView_MouseLeftButtonUp;
            Logger.Log(Logger.Level.Info, "[StartDrag] WebView MouseUp handler attached");
        }

        // ✅ 启动超时保护定时器（10秒强制停止拖拽）
        _dragTimeoutTimer?.Dispose();
        // This is a one-shot thread-pool timer (period Infinite), so its callback marshals
        // OnDragTimeout to the UI thread with BeginInvoke. Any previous timer was disposed just
        // above.
        _dragTimeoutTimer = new System.Threading.Timer(_ =>
        {
            this.Dispatcher.BeginInvoke(new Action(() => OnDragTimeout()));
        }, null, DRAG_TIMEOUT_MS, System.Threading.Timeout.Infinite);
        
        Logger.Log(Logger.Level.Info, "[StartDrag] Drag started successfully, event handlers and timeout protection attached");
    }
    
    /// <summary>
    /// 全局鼠标移动处理（真正的实时拖拽）
    /// </summary>
    private void OnGlobalMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging)
            return;

        // ✅ 获取当前屏幕位置（逻辑坐标）
        Point currentMouseScreenPoint = GetMouseScreenPosition();
        
        // 计算鼠标在屏幕上的相对移动（逻辑坐标系中）
        double deltaX = currentMouseScreenPoint.X - _dragStartMouseScreenPoint.X;
        // Example: the window started at (200, 100) with the cursor at (1000, 600). With the
        // cursor now at (1050, 580), the delta is (50, -20) and the window moves to (250, 80).
        // Measuring from the start points rather than the previous event keeps rounding from
        // adding up.
        double deltaY = currentMouseScreenPoint.Y - _dragStartMouseScreenPoint.Y;

        // ✅ 窗口位置 = 初始位置 + 鼠标移动距离
        this.Left = _dragStartWindowLocation.X + deltaX;
        this.Top = _dragStartWindowLocation.Y + deltaY;
        
        Logger.Log(Logger.Level.Debug, $"[OnGlobalMouseMove] Window moved to ({this.Left}, {this.Top}), delta: ({deltaX}, {deltaY})");
    }
    
    /// <summary>
    /// 全局鼠标释放处理（停止拖拽）
    /// </summary>
    private void OnGlobalMouseUp(object sender, MouseButtonEventArgs e)
    {
        Logger.Log(Logger.Level.Info, "[OnGlobalMouseUp] Mouse button released");
        StopDrag();
    }
    
    /// <summary>
    /// WebView 的鼠标释放处理（备份）
    /// </summary>
    private void WebView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        Logger.Log(Logger.Level.Info, "[WebView_MouseLeftButtonUp] Mouse button released on WebView");
        StopDrag();
    }

    /// <summary>
    /// 拖拽超时处理 - 防止事件丢失的保险机制
    /// </summary>
    private void OnDragTimeout()
    {
        // The queued timeout may run after a normal StopDrag, so it checks _isDragging again
        // first.
        if (_isDragging)
        {
            Logger.Log(Logger.Level.Error, "[OnDragTimeout] Drag timeout reached! Force stopping drag.");
            StopDrag();
        }
    }

    /// <summary>
    /// 停止拖拽
    /// </summary>
    private void StopDrag()
    {
        if (!_isDragging)
        {
            Logger.Log(Logger.Level.Debug, "[StopDrag] Not dragging, nothing to stop");
            return;
        }

        Logger.Log(Logger.Level.Info, $"[StopDrag] Stopping drag, final position: ({this.Left}, {this.Top})");
        // The flag is cleared first so that LostMouseCapture, raised when capture is released
        // below, finds no drag and does not call StopDrag again.
        _isDragging = false;

        // ✅ 停止超时保护定时器
        try
        {
            _dragTimeoutTimer?.Dispose();
            _dragTimeoutTimer = null;
        }
        catch (Exception ex)
        {
            Logger.Log(Logger.Level.Warn, $"[StopDrag] Error disposing timeout timer: {ex.Message}");
        }

        // ✅ 释放鼠标捕获
        try
        {
            // Mouse.Capture(null) releases whichever element holds capture.
            Mouse.Capture(null);
        }
        catch (Exception ex)
        {
            Logger.Log(Logger.Level.Warn, $"[StopDrag] Error releasing mouse capture: {ex.Message}");
        }

        // ✅ 移除事件监听
        try
        {
            // Removing a handler that is not attached does nothing, so these lines can run even if
            // attaching was incomplete.
            this.MouseMove -= OnGlobalMouseMove;
            this.MouseUp -= OnGlobalMouseUp;
            
            if (webView != null)
            {
                webView.MouseLeftButtonUp -= WebView_MouseLeftButtonUp;
            }
        }
        catch (Exception ex)
        {
            Logger.Log(Logger.Level.Warn, $"[StopDrag] Error removing event handlers: {ex.Message}");
        }
        
        Logger.Log(Logger.Level.Info, "[StopDrag] Drag stopped, all handlers and timers cleaned up");
    }

    /// <summary>
    /// 获取鼠标在屏幕上的逻辑坐标
    /// 核心方法：GetCursorPos 返回物理像素坐标，需要转换为 WPF Window 坐标系
    /// </summary>
    private Point GetMouseScreenPosition()
    {
        POINT screenPoint;
        // Example: at 150% scaling DpiScaleX is 1.5, so a cursor at physical (1500, 900) becomes
        // logical (1000, 600).
        GetCursorPos(out screenPoint);

        // 转换为逻辑坐标系
        var dpiScale = VisualTreeHelper.GetDpi(this);
        double dpiScaleX = dpiScale.DpiScaleX;
        double dpiScaleY = dpiScale.DpiScaleY;
        
        // 物理像素坐标需要除以 DPI 缩放
        double logicalX = (double)screenPoint.X / dpiScaleX;
        double logicalY = (double)screenPoint.Y / dpiScaleY;

        return new Point(logicalX, logicalY);
    }

    /// <summary>
    /// This matches the Win32 POINT layout of two 32-bit integers that GetCursorPos fills.
    /// </summary>
    private struct POINT
    {
        public int X;
        public int Y;
    }

    // 实例缓存管理
    private static readonly object _lock = new object();

    /// <summary>
    /// The one window is reused unless it has closed, in which case a new one replaces it. The lock
    /// stops two callers from creating two windows. The window belongs to the thread that creates
    /// it here, which WPF requires to be STA.
    /// </summary>
    public static NotificationWindow GetInstance()
    {
        lock (_lock)
        {
            // 安全判断是否已关闭
            if (_instance != null && _instance._isClosed)
            {
                Logger.Log(Logger.Level.Info, "[GetInstance] Existing instance was closed, creating new one.");
                _instance = null;
            }

            if (_instance == null)
            {
                _instance = new NotificationWindow();
                Logger.Log(Logger.Level.Info, $"[GetInstance] Created new NotificationWindow instance: {_instance.GetHashCode()}");
                _instance.WindowStyle = WindowStyle.None;
            }
            Logger.Log(Logger.Level.Info, $"[GetInstance] Return");
            return _instance;
        }
    }

    /// <summary>
    /// The shared window is closed on its own thread, the listeners held by WindowManage are
    /// cleared and the reference is dropped. Each failure is only logged and the reference is still
    /// cleared, so the next GetInstance builds a new window.
    /// </summary>
    public static void ClearInstance()
    {
        lock (_lock)
        {
            Logger.Log(Logger.Level.Info, "[ClearInstance] Clearing NotificationWindow instance");
            try
            {
                var inst = _instance;
                if (inst != null)
                {
                    try
                    {
                        Logger.Log(Logger.Level.Info, "[ClearInstance] inst Not null");
                        if (inst.Dispatcher != null && !inst.Dispatcher.CheckAccess())
                        {
                            Logger.Log(Logger.Level.Info, "[ClearInstance] Dispatcher not null and access check failed");
                            // Close has to run on the window's thread. It is queued there and
                            // this call does not wait for it while the lock is held.
                            inst.Dispatcher.InvokeAsync(() =>
                            {
                                try
                                {
                                    // _isClosed is checked again on the UI thread because the
                                    // window may have closed between queuing and running.
                                    if (!inst._isClosed)
                                    {
                                        Logger.Log(Logger.Level.Info, "[ClearInstance] Closing instance on UI thread");
                                        inst.Close();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log(Logger.Level.Warn, "[ClearInstance] Close failed: " + ex.Message);
                                }
                            });
                        }
                        else
                        {
                            Logger.Log(Logger.Level.Info, "[ClearInstance] Dispatcher is null or access check passed");

                            try
                            {
                                if (!inst._isClosed)
                                {
                                    Logger.Log(Logger.Level.Info, "[ClearInstance] Closing instance");
                                    inst.Close();
                                }
                            }
                            catch (Exception ex2)
                            {
                                Logger.Log(Logger.Level.Warn, "[ClearInstance] Close failed: " + ex2.Message);
                            }
                        }
                    }
                    catch (Exception exOuter)
                    {
                        Logger.Log(Logger.Level.Warn, "[ClearInstance] UI-threaded close attempt failed: " + exOuter.Message);
                    }
                }

                // 清理与 NotificationWindow 相关的事件监听
                try
                {
                    WindowManage.Instance.ClearAllEventListeners();
                }
                catch (Exception exEvt)
                {
                    Logger.Log(Logger.Level.Warn, "[ClearInstance] Listener cleanup failed: " + exEvt.Message);
                }

                // Because the cross-thread close is only queued, _instance can become null before
                // the old window has actually closed.
                _instance = null;
                Logger.Log(Logger.Level.Info, "[ClearInstance] Instance cleared");
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Warn, "[ClearInstance] Unexpected error: " + ex.Message);
                _instance = null;
            }
        }
    }

    /// <summary>
    /// Every read goes through GetInstance, so reading Instance may create a window.
    /// </summary>
    public static NotificationWindow Instance => GetInstance();


    // 内部自动化对等类
    private sealed class NotificationWindowAutomationPeer : System.Windows.Automation.Peers.WindowAutomationPeer
    {
        public NotificationWindowAutomationPeer(Window owner) : base(owner) { }

        /// <summary>
        /// Returning false for both keeps the window out of UI Automation's control and content
        /// views. The empty name and help text leave assistive tools nothing to announce.
        /// </summary>
        protected override bool IsControlElementCore() => false;

        protected override bool IsContentElementCore() => false;

        protected override string GetNameCore() => string.Empty;

        protected override string GetHelpTextCore() => string.Empty;
    }

    // ✅ 重写 OnCreateAutomationPeer
    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
    {
        return new NotificationWindowAutomationPeer(this);
    }

    /// <summary>
    /// 动态更新窗口背景颜色以匹配主题
    /// </summary>
    public void UpdateThemeBackground(bool isDark)
    {
        try
        {
            // 根据主题设置背景色
            var bgColor = isDark 
                ? System.Windows.Media.Color.FromRgb(30, 30, 30)     // 深色背景
                : System.Windows.Media.Color.FromRgb(243, 243, 243); // 浅色背景

            this.Background = new System.Windows.Media.SolidColorBrush(bgColor);

            // 同步更新 DWM 边框色
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Before SourceInitialized the handle is zero, so only the background changes. The
            // border then gets the color ApplyDwmTransparentBorder sets later.
            if (hwnd != IntPtr.Zero)
            {
                int borderColor = isDark 
                    ? unchecked((int)0xFF333333)  // 深色边框
                    : unchecked((int)0xFFCCCCCC); // 浅色边框
                DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref borderColor, sizeof(int));
            }

            Logger.Log(Logger.Level.Info, $"[UpdateThemeBackground] Applied {(isDark ? "Dark" : "Light")} theme background");
        }
        catch (Exception ex)
        {
            Logger.Log(Logger.Level.Warn, $"[UpdateThemeBackground] Failed: {ex.Message}");
        }
    }
}
