/*
 * Runs a tray popup that hosts a web view and slides up from the bottom of the screen's working
 * area, then slides back down when hidden. Show and hide go through a shared animation controller.
 * Each new slide makes older completion callbacks stale, so only the latest slide finishes the
 * work. When the window loses activation, a short timer hides it. After it has stayed hidden for
 * eight seconds, a deferred close disposes it. Height reports from the web view resize the window,
 * are held back while an animation runs, and share one semaphore with status-bar toggles. A
 * debounced power-saving event follows every visibility change and every page load.
 */
using NAudio.CoreAudioApi;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using ElbeVo.Interfaces;
using GarneVel.Config;
using GarneVel.Controls;
using GarneVel.Dependency;
using GarneVel.Features.Metrics;
using GarneVel.Features.Metrics.MetricEventCreator;
using GarneVel.InjectionObject;
using GarneVel.Utilities;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Vanara.PInvoke;
using Application = System.Windows.Application;
using GarneVel.Services;
using System.Linq;
using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil.SerializeUtil;

namespace GarneVel.Views
{
    /// <summary>
    /// TrayWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TrayWindow : Window
    {
        /// <summary>
        /// Both durations are handed to the animation controller together in the constructor; the
        /// slide duration covers show and hide alike.
        /// </summary>
        private static readonly TimeSpan TraySlideDuration = TimeSpan.FromMilliseconds(220);
        private static readonly TimeSpan TrayResizeDuration = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Serves twice: as the timer interval before a deactivated window hides, and as the
        /// minimum time since the last activation before CanHideAfterDeactivated allows a hide.
        /// </summary>
        private const double DeactivatedHideDebounceMilliseconds = 150;
        private readonly WindowAnimationController _windowAnimationController;
        /// <summary>
        /// Count of one, so a height update and a status-bar toggle never interleave their changes
        /// to Top and layout; the lock is not reentrant, so code holding it must not call into
        /// another path that takes it.
        /// </summary>
        private readonly SemaphoreSlim _updateHeightSemaphore = new SemaphoreSlim(1, 1);
        // 记录窗口原始宽度
        double _originalWidth;
        /// <summary>
        /// Reentrancy guard for ApplyPendingWebViewHeightIfNeededAsync, which can be reached both
        /// from HandleShownAsync and from the end of every height update.
        /// </summary>
        private bool _isApplyingPendingWebViewHeight;
        /// <summary>
        /// Holds only the newest height deferred during an animation; each deferral overwrites the
        /// last, so intermediate heights are dropped.
        /// </summary>
        private double? _pendingWebViewHeight;
        /// <summary>
        /// Top captured when a hide starts and set as the target when a show starts; a show that
        /// interrupts a running hide slides back to this value instead of recomputing a position.
        /// </summary>
        private double _lastVisibleTop;
        /// <summary>
        /// Timer, its handler and a version counter together make up the deactivation-hide
        /// debounce; the handler reference is kept so the timer can be detached from outside its
        /// own tick.
        /// </summary>
        private DispatcherTimer? _deactivatedHideTimer;
        private EventHandler? _deactivatedHideTickHandler;
        /// <summary>
        /// Bumped by every schedule and every cancel; a tick hides the window only if the version
        /// it captured is still current.
        /// </summary>
        private int _deactivatedHideVersion;
        /// <summary>
        /// Starts at construction time, so a deactivation within 150 ms of creation also counts as
        /// too soon to hide.
        /// </summary>
        private DateTime _lastActivatedAtUtc = DateTime.UtcNow;
        /// <summary>
        /// Set once, at the start of ReleaseResources; it lets the final Close pass the Closing
        /// guard and makes deferred closes, height updates and shown handling stop early.
        /// </summary>
        private bool _isDisposed;
        //延迟发送省电事件参数
        const int DefferredSendPowerSavingDelayMiliseconds = 1000;
        //延迟关闭参数
        const int DeferredCloseDelayMilliseconds = 8000;
        /// <summary>
        /// Started when a slide-out hide completes and cancelled by every show, so the window is
        /// disposed only after 8000 ms of staying hidden.
        /// </summary>
        private readonly DebounceAction _deferredCloseAction;

        /// <summary>
        /// Key of the settings ContextMenu resource; every lookup goes through FindResource with
        /// this key.
        /// </summary>
        private const string SettingsMenuResourceKey = "settingsMenu";
        public event EventHandler? OpenRequested;

        public event EventHandler? ExitRequested;

        public event EventHandler? SettingRequested;

        //开关的状态pin住时为true
        private bool _isPin = false;
        /// <summary>
        /// Posted operation that opens the settings menu at ContextIdle priority; it is aborted
        /// when a newer open is requested and during resource release.
        /// </summary>
        private DispatcherOperation? _pendingContextMenuOpenOperation;
        private DebounceAction _sendPowerSavingEventDebounceAction;
        /// <summary>
        /// Sets the font before loading the XAML and registers handlers. It then builds the
        /// animation controller and both debounce actions, and records the width the XAML gave the
        /// window.
        /// </summary>
        public TrayWindow()
        {
            LoadTitleFont();
            InitializeComponent();
            Closing += TrayWindow_Closing;
            // The lambda uses the power-saving debounce assigned further down; the window cannot
            // change visibility before the constructor returns, so the field is set by the time
            // this runs.
            IsVisibleChanged += async (s, e) =>
            {
                // Showing and hiding both restart the 1000 ms debounce, so only the visibility
                // state that settles is reported.
                _sendPowerSavingEventDebounceAction.Run();

                //显示任务栏时更新状态栏,修复收起消失后状态栏不跟随恢复的问题
                if (IsVisible)
                {
                    // 显示时总是重置到根路由,确保显示根页面
                    if (WidgetFrame.webView?.CoreWebView2 != null &&
                        WidgetFrame.webView.CoreWebView2.Source != ConfigAgent.TrayWindowRouteRoot)
                    {
                        // This comparison is case-sensitive, while EnsureRouteRootForTrayShow
                        // compares ignoring case.
                        WidgetFrame.Url = ConfigAgent.TrayWindowRouteRoot;
                    }
                    
                    // Waits for the height semaphore; if the status bar was collapsed, it becomes
                    // visible and Top moves up by the bar's height.
                    await UpdateStatusBarVisisbility(true);
                }
            };

            Activated += TrayWindow_Activated;
            Deactivated += TrayWindow_Deactivated;
            _windowAnimationController = new WindowAnimationController(this, new WindowAnimationOptions(TraySlideDuration, TrayResizeDuration));
            WidgetFrame.OnDomLoaded += OnWidgeFrame_DomLoaded;


            _sendPowerSavingEventDebounceAction = new DebounceAction(SendPowerSavingEvent, DefferredSendPowerSavingDelayMiliseconds);
            _deferredCloseAction = new DebounceAction(RunDeferredClose, DeferredCloseDelayMilliseconds);
            // Read after InitializeComponent, so this is the width set in XAML; UpdatePosition
            // restores it and PrepareVisibleWindowForShow uses it when ActualWidth is still zero.
            _originalWidth = this.Width;
        }



        /// <summary>
        /// Callback of the deferred-close debounce. It posts its check to the window's dispatcher,
        /// so IsVisible and _isDisposed are read on the UI thread; if the window was shown again or
        /// already disposed, it leaves the window alone.
        /// </summary>
        private void RunDeferredClose()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isDisposed || IsVisible)
                {
                    LogUtil.Logger.Info($"Deferred close skipped, isDisposed={_isDisposed}, isVisible={IsVisible}");
                    return;
                }

                LogUtil.Logger.Info("Deferred close timer elapsed, disposing tray window");
                DisposeSafely();
            }));
        }

        /// <summary>
        /// Idempotent: the flag is set before any cleanup, so a second call, or the Close that
        /// follows in DisposeSafely, does nothing here.
        /// </summary>
        private void ReleaseResources()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            try
            {
                LogUtil.Logger.Info("ReleaseResources: begin to release");

                // Cancels the hide timer and the queued menu open first, so neither callback
                // touches the window after disposal.
                CancelPendingHideAfterDeactivated("ReleaseResources");
                _pendingContextMenuOpenOperation?.Abort();
                _pendingContextMenuOpenOperation = null;

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("ReleaseResources failed, error: " + ex.Message);
            }

            try
            {
                // FindResource throws when the key is missing, which is why the lookup sits in its
                // own try block and a failure only logs.
                if (FindResource(SettingsMenuResourceKey) is System.Windows.Controls.ContextMenu settingsMenu)
                {
                    settingsMenu.IsOpen = false;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Close tray context menu failed during disposal. " + ex.Message);
            }

            // Detaches from the web view before freeing it, so a late page load cannot restart the
            // power-saving debounce on a disposed window.
            WidgetFrame.OnDomLoaded -= OnWidgeFrame_DomLoaded;
            WidgetFrame.FreeResource();

            Activated -= TrayWindow_Activated;
            Deactivated -= TrayWindow_Deactivated;
        }



        /// <summary>
        /// Turns a user or system close into a slide-out hide; only during app shutdown or after
        /// ReleaseResources does the close really happen.
        /// </summary>
        private void TrayWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (App.IsShuttingDown || _isDisposed)
            {
                return;
            }

            e.Cancel = true;
            HideWithSlideAnimation();
        }

        /// <summary>
        /// Order matters: ReleaseResources sets _isDisposed first, so the Close call below is not
        /// cancelled by TrayWindow_Closing.
        /// </summary>
        internal void DisposeSafely()
        {
            ReleaseResources();

            try
            {
                Close();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Close tray window failed during disposal. " + ex.Message);
            }
        }

        internal void ShowWithSlideAnimation()
        {
            // Cancelled first so an 8-second timer left from an earlier hide cannot dispose the
            // window while it is being shown.
            _deferredCloseAction.Cancel();

            EnsureRouteRootForTrayShow(nameof(ShowWithSlideAnimation));
            CancelPendingHideAfterDeactivated(nameof(ShowWithSlideAnimation));
            var hiddenTop = GetTaskbarHiddenTop();
            //如果正在执行隐藏的动画，则直接接着现有的动画的节奏显示任务栏，为了效果好看
            var targetTop = IsHidingWithAnimation ? _lastVisibleTop : Top;
            // Already fully visible: there is no slide to run, so the window is only brought to
            // the front and the menu is opened or repositioned.
            if (IsVisible && !IsHidingWithAnimation)
            {
                //任务栏提前隐藏动画还没完全结束时触发显示，会导致重复触发显示动画，动画位置抖动，因此没有隐藏动画正在执行时跳过显示动画
                LogUtil.Logger.Info("ShowWithSlideAnimation skipped because already visible and not hiding, just show context menu");
                SetWindowFrontState(true);
                ShowContextMenu();
                return;
            }
            // When hidden, the window is placed at the hidden edge, shown and measured, and the
            // target comes from the cursor's screen; when it is visible in mid-hide, the earlier
            // visible Top is kept.
            targetTop = PrepareVisibleWindowForShow(hiddenTop, targetTop);
            _lastVisibleTop = targetTop;

            // StartSlide returns the new animation version; the callback receives whether that
            // version is still the latest, and any later StartSlide makes this callback stale.
            var version = _windowAnimationController.StartSlide(
                WindowAnimationController.AnimationState.Showing,
                targetTop,
                new CubicEase { EasingMode = EasingMode.EaseInOut },
                isCurrentVersion =>
                {
                    if (!isCurrentVersion)
                    {
                        LogUtil.Logger.Warn($"Top animation completed with stale version, currentVersion={_windowAnimationController.Version}, animationState={_windowAnimationController.State}");
                        return;
                    }

                    LogUtil.Logger.Info($"Top animation completed with current version, version={_windowAnimationController.Version}");
                    // Fixes the final Top through the controller, then runs the after-show steps
                    // without awaiting them.
                    CompleteSlideAnimation(targetTop);
                    _ = HandleShownAsync();
                }
            );

            LogUtil.Logger.Info($"{nameof(ShowWithSlideAnimation)} increment version -> {version}, targetState={_windowAnimationController.State}");
        }

        /// <summary>
        /// Raises or lowers the window with several calls, since Activate alone may not win the
        /// foreground. Topmost is toggled, the window is shown, SetWindowPos gets -1 or 0 as the
        /// insert-after handle, and then SetForegroundWindow and Activate are called. The show and
        /// activate calls run for false as well.
        /// </summary>
        private void SetWindowFrontState(bool isFront)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // No native handle exists before the window is first shown, so nothing can be changed
            // yet.
            if (hwnd == nint.Zero)
            {
                return;
            }

            //Activate()本身不保证真正获取前台焦点。Windows有前台窗口保护机制，不是什么进程都能直接抢前台。
            Topmost = isFront;
            WindowsApiHelper.ShowWindow(hwnd, (int)ShowWindowCommand.SW_SHOW);
            WindowsApiHelper.SetWindowPos(hwnd, new nint(isFront ? -1 : 0), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0040);
            WindowsApiHelper.SetForegroundWindow(hwnd);
            Activate();
        }

        /// <summary>
        /// Makes every show start on the root route, comparing ignoring case; a missing web view or
        /// a blank route is skipped, and an exception is only logged, so the show goes on.
        /// </summary>
        private void EnsureRouteRootForTrayShow(string caller)
        {
            try
            {
                var coreWebView = WidgetFrame.webView?.CoreWebView2;
                var routeRoot = ConfigAgent.TrayWindowRouteRoot;
                if (coreWebView == null || string.IsNullOrWhiteSpace(routeRoot))
                {
                    return;
                }

                var currentSource = coreWebView.Source;
                if (string.Equals(currentSource, routeRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                WidgetFrame.Url = routeRoot;
                LogUtil.Logger.Info($"{caller} reset tray route to root, currentSource={currentSource}, routeRoot={routeRoot}");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(caller + " failed to reset tray route to root: " + ex.Message);
            }
        }

        /// <summary>
        /// Each deactivation replaces any earlier timer with a fresh one and captures the newly
        /// bumped version.
        /// </summary>
        private void ScheduleHideAfterDeactivated()
        {
            _deactivatedHideVersion++;
            var hideVersion = _deactivatedHideVersion;
            StopPendingHideAfterDeactivatedTimer();

            var timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(DeactivatedHideDebounceMilliseconds)
            };
            // Declared as null first so the lambda can refer to itself and detach from the timer
            // when it ticks.
            EventHandler? tickHandler = null;
            tickHandler = (_, _) =>
            {
                if (tickHandler != null)
                {
                    timer.Tick -= tickHandler;
                }

                timer.Stop();
                // Fields are cleared only if they still point at this timer; a newer schedule may
                // already have replaced them.
                if (ReferenceEquals(_deactivatedHideTimer, timer))
                {
                    _deactivatedHideTimer = null;
                    _deactivatedHideTickHandler = null;
                }

                // For example, if the hide is scheduled at version 5 and the window is activated
                // before the tick, the version becomes 6, so the tick sees 5 ≠ 6 and skips.
                if (hideVersion != _deactivatedHideVersion)
                {
                    LogUtil.Logger.Info($"Skip stale debounced hide, scheduledVersion={hideVersion}, currentVersion={_deactivatedHideVersion}");
                    return;
                }

                if (!CanHideAfterDeactivated())
                {
                    LogUtil.Logger.Info("Skip debounced hide due to current state");
                    return;
                }

                LogUtil.Logger.Info("Debounced hide triggered after deactivation");
                HideWithSlideAnimation();
            };

            _deactivatedHideTickHandler = tickHandler;
            timer.Tick += tickHandler;
            _deactivatedHideTimer = timer;
            timer.Start();
        }

        /// <summary>
        /// Detaches and stops the current timer without touching the version; callers that mean to
        /// cancel also bump the version.
        /// </summary>
        private void StopPendingHideAfterDeactivatedTimer()
        {
            if (_deactivatedHideTimer == null)
            {
                return;
            }

            if (_deactivatedHideTickHandler != null)
            {
                _deactivatedHideTimer.Tick -= _deactivatedHideTickHandler;
                _deactivatedHideTickHandler = null;
            }

            _deactivatedHideTimer.Stop();
            _deactivatedHideTimer = null;
        }

        private void CancelPendingHideAfterDeactivated(string reason)
        {
            // Bumped even when no timer exists, so a tick already queued on the dispatcher still
            // sees its version as stale.
            _deactivatedHideVersion++;
            if (_deactivatedHideTimer == null)
            {
                return;
            }

            StopPendingHideAfterDeactivatedTimer();
            LogUtil.Logger.Info($"Cancel pending deactivated hide, reason={reason}, hideVersion={_deactivatedHideVersion}");
        }

        internal void HideWithSlideAnimation()
        {
            // A hidden window, or one already sliding out, needs nothing; a second hide would
            // restart the slide and bump the version for no reason.
            if (!IsVisible || IsHidingWithAnimation)
            {
                LogUtil.Logger.Info($"HideWithSlideAnimation skipped, IsVisible={IsVisible}, isHiding={IsHidingWithAnimation}");
                return;
            }
            // 去掉窗口最前状态
            SetWindowFrontState(false);

            var hiddenTop = GetTaskbarHiddenTop();
            // Recorded before the slide so a show that interrupts it can return the window to this
            // position.
            _lastVisibleTop = Top;
            LogUtil.Logger.Info($"HideWithSlideAnimation start, targetHiddenTop={hiddenTop}");
            var version = _windowAnimationController.StartSlide(
                WindowAnimationController.AnimationState.Hiding,
                hiddenTop,
                new CubicEase { EasingMode = EasingMode.EaseIn },
                isCurrentVersion =>
                {
                    if (!isCurrentVersion)
                    {
                        LogUtil.Logger.Warn($"Top animation completed with stale version, currentVersion={_windowAnimationController.Version}, animationState={_windowAnimationController.State}");
                        return;
                    }

                    LogUtil.Logger.Info($"Top animation completed with current version, version={_windowAnimationController.Version}");
                    // Checked again because the controller's state may have moved away from Hiding
                    // while the slide ran.
                    if (!IsHidingWithAnimation)
                    {
                        return;
                    }

                    CompleteSlideAnimation(hiddenTop);
                    // Hides the window only after the slide-out ends and starts the 8-second
                    // deferred close.
                    Hide();
                    _deferredCloseAction.Run();
                    LogUtil.Logger.Info("TrayWindow hidden after slide-out, deferred close scheduled");
                }
            );

            LogUtil.Logger.Info($"{nameof(HideWithSlideAnimation)} increment version -> {version}, targetState={_windowAnimationController.State}");
        }

        private void CompleteSlideAnimation(double finalTop)
        {
            _windowAnimationController.Complete(finalTop);
        }

        public void UpdateWebViewHeight(double webViewBodyHeightInPixel)
        {
            // NaN, infinite, zero or negative heights are ignored, as are reports after disposal;
            // valid ones are handled on the UI dispatcher.
            if (_isDisposed || double.IsNaN(webViewBodyHeightInPixel) || double.IsInfinity(webViewBodyHeightInPixel) || webViewBodyHeightInPixel <= 0)
            {
                return;
            }

            VantageUiDispatcher.RunAsync(async () =>
            {
                await UpdateWebViewHeightCoreAsync(webViewBodyHeightInPixel);
            }, DispatcherPriority.Normal);
        }
        /// <summary>
        /// Runs after a show slide completes. It applies any height that was held back during the
        /// slide, waits for layout, then raises the window and opens the menu; disposal is checked
        /// again after each wait.
        /// </summary>
        private async Task HandleShownAsync()
        {
            if (_isDisposed || !IsVisible)
            {
                return;
            }

            LogUtil.Logger.Info($"HandleShownAsync start, IsVisible={IsVisible}");
            await ApplyPendingWebViewHeightIfNeededAsync();
            await WaitForWindowLayoutAsync();
            if (_isDisposed)
            {
                LogUtil.Logger.Warn($"HandleShownAsync aborted because window is disposed after layout wait");
                return;
            }

            SetWindowFrontState(true);
            if (IsVisible)
            {
                ShowContextMenu();
            }
        }

        private async Task WaitForWindowLayoutAsync()
        {
            // Awaiting empty work items at Render and then ContextIdle priority lets the queued
            // layout and render passes run before the caller continues.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Drains held-back heights in a loop. The pending value is cleared before each apply, so a
        /// height that arrives during the await is picked up by the next pass. It passes false,
        /// false so the inner update neither defers again nor calls back into this method.
        /// </summary>
        private async Task ApplyPendingWebViewHeightIfNeededAsync()
        {
            if (_isApplyingPendingWebViewHeight)
            {
                return;
            }

            _isApplyingPendingWebViewHeight = true;
            try
            {
                while (IsVisible && !IsAnyAnimationRunning(includeHeightAnimation: true) && _pendingWebViewHeight.HasValue)
                {
                    var pendingHeight = _pendingWebViewHeight.Value;
                    _pendingWebViewHeight = null;
                    await UpdateWebViewHeightCoreAsync(pendingHeight, false, false);
                }
            }
            finally
            {
                _isApplyingPendingWebViewHeight = false;
            }
        }

        /// <summary>
        /// Height is checked for deferral before and after taking the lock, because an animation
        /// may start while this call waits on the semaphore.
        /// </summary>
        private async Task UpdateWebViewHeightCoreAsync(double webViewBodyHeightInPixel, bool deferWhenAnimating = true, bool applyPendingAfterComplete = true)
        {
            if (TryDeferWebViewHeightUpdate(webViewBodyHeightInPixel, deferWhenAnimating, "during window animation"))
            {
                return;
            }

            await _updateHeightSemaphore.WaitAsync();
            try
            {
                if (_isDisposed)
                {
                    LogUtil.Logger.Warn("UpdateWebViewHeightCoreAsync aborted because window is disposed after acquiring lock");
                    return;
                }

                if (TryDeferWebViewHeightUpdate(webViewBodyHeightInPixel, deferWhenAnimating, "during window animation after lock"))
                {
                    return;
                }

                LogUtil.Logger.Info($"Updating webview height, current Top is {Top}, current webview height is {WidgetFrame.Height}, height in pixel: {webViewBodyHeightInPixel}");
                // Remembers whether the menu was open so it can be repositioned once the new
                // height is laid out.
                var settingsMenu = FindResource(SettingsMenuResourceKey) as System.Windows.Controls.ContextMenu;
                var shouldRefreshContextMenu = settingsMenu?.IsOpen == true;
                var widgetFrameOriginalHeight = WidgetFrame.ActualHeight;
                // For example, a 180 px body with a 230 px minimum gives 230, so the web view
                // never shrinks below the space the window's MinHeight leaves it.
                double newHeight = Math.Max(webViewBodyHeightInPixel, GetMinWebViewHeight());

                // Changes of 0.1 or less are set directly without an animation.
                if (Math.Abs(widgetFrameOriginalHeight - newHeight) > 0.1)
                {
                    // The window grows upward: going from 300 to 380 with Top 500 gives a
                    // difference of 80 and a new Top of 420; shrinking reverses this, and Top
                    // never goes below 0.
                    var heightDiff = newHeight - widgetFrameOriginalHeight;
                    //大致估算一下向上移动的距离
                    double newTop = Math.Max(0, Top - heightDiff);
                    // 启动动画时同时处理高度和位置
                    await _windowAnimationController.AnimateHeightAndTopAsync(WidgetFrame, newHeight, newTop, ResetWindowAutoSize);
                }
                else
                {
                    WidgetFrame.Height = newHeight;
                    ResetWindowAutoSize();
                }

                await WaitForWindowLayoutAsync();
                // Repositions the menu only if it was open and the web view's height really
                // changed.
                if (shouldRefreshContextMenu && widgetFrameOriginalHeight != WidgetFrame.ActualHeight)
                {
                    RefreshContextMenuPlacement(settingsMenu!);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Failed to update webview height: " + ex.Message);
            }
            finally
            {
                // Released before the pending height is applied below, because that path takes
                // this semaphore again and would wait on itself otherwise.
                _updateHeightSemaphore.Release();
            }

            if (applyPendingAfterComplete)
            {
                await ApplyPendingWebViewHeightIfNeededAsync();
            }
        }

        /// <summary>
        /// Returns true, meaning the caller should stop, after storing the height as pending while
        /// a slide or size animation is running; with deferral turned off it never holds anything
        /// back.
        /// </summary>
        private bool TryDeferWebViewHeightUpdate(double webViewBodyHeightInPixel, bool deferWhenAnimating, string reason)
        {
            if (!deferWhenAnimating || !IsAnyAnimationRunning(includeHeightAnimation: true))
            {
                return false;
            }

            _pendingWebViewHeight = webViewBodyHeightInPixel;
            LogUtil.Logger.Info($"Deferring webview height update {reason}. Height: {webViewBodyHeightInPixel}");
            return true;
        }

        /// <summary>
        /// Subtracts the title row and, only while it is visible, the status row, each with its
        /// margins, from the window's MinHeight.
        /// </summary>
        private double GetMinWebViewHeight()
        {
            var minHeight = MinHeight - (gridTitle.Height + gridTitle.Margin.Top + gridTitle.Margin.Bottom);
            if (gridStatus.Visibility == Visibility.Visible)
            {
                minHeight -= (gridStatus.Height + gridStatus.Margin.Top + gridStatus.Margin.Bottom);
            }

            return minHeight;
        }

        /// <summary>
        /// Puts the window back to content-sized height after a web view height change, so the
        /// window follows the new web view height.
        /// </summary>
        private void ResetWindowAutoSize()
        {
            // 重置窗口高度为自动，给 WebView 的高度变化留出空间
            this.Height = double.NaN;

            // 强制更新布局
            this.UpdateLayout();
        }

        // 状态文字是否显示
        internal async Task UpdateStatusBarVisisbility(bool isVisible)
        {
            await _updateHeightSemaphore.WaitAsync();
            try
            {
                // Nothing happens when the bar is already in the requested state, so repeated
                // calls keep Top where it is.
                if ((gridStatus.Visibility == Visibility.Visible) != isVisible)
                {
                    this.gridStatus.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                    var statusBarHeight = gridStatus.Height + gridStatus.Margin.Top + gridStatus.Margin.Bottom;
                    // Top shifts by the bar's height so the bottom edge stays put: with a 24 px
                    // bar, collapsing adds 24 to Top and showing subtracts 24.
                    this.Top = this.Top + (gridStatus.Visibility == Visibility.Collapsed ? statusBarHeight : -statusBarHeight);

                    this.UpdateLayout();
                }
            }
            finally
            {
                _updateHeightSemaphore.Release();
            }
        }

        /// <summary>
        /// Reads the DPI only when the window is loaded and attached to a presentation source;
        /// otherwise, or on error, it returns a scale of 1.0.
        /// </summary>
        private DpiScale GetSafeWindowDpiScale()
        {
            try
            {
                if (!_isDisposed && IsLoaded && PresentationSource.FromVisual(this) != null)
                {
                    return VisualTreeHelper.GetDpi(this);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Failed to get window DPI from visual tree, fallback to 1.0 scale. " + ex.Message);
            }

            LogUtil.Logger.Warn($"Window visual is unavailable when getting window DPI, fallback to 1.0 scale. isDisposed={_isDisposed}, isLoaded={IsLoaded}");
            return new DpiScale(1.0, 1.0);
        }

        /// <summary>
        /// Uses the screen holding the window, or the one under the cursor when there is no handle
        /// yet. It divides the working area's bottom by the vertical DPI scale, so 1040 at scale
        /// 1.25 gives 832.
        /// </summary>
        private double GetTaskbarHiddenTop()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            var screen = hwnd != nint.Zero
                ? System.Windows.Forms.Screen.FromHandle(hwnd)
                : System.Windows.Forms.Screen.FromPoint(WindowsApiHelper.CursorPosition.GetCursorPosition());

            try
            {
                var screenDpiScale = WindowsApiHelper.GetDpiScaleForScreen(screen);
                var workingArea = screen.WorkingArea;
                return workingArea.Bottom / screenDpiScale.DpiScaleY;
            }
            catch (Exception ex)
            {
                // If the screen DPI cannot be read, the window's own DPI is used instead, which
                // falls back to 1.0.
                LogUtil.Logger.Warn("Failed to get hidden top from screen DPI, fallback to current window DPI. " + ex.Message);
                var currentWindowDpiScale = GetSafeWindowDpiScale();
                var workingArea = screen.WorkingArea;
                return workingArea.Bottom / currentWindowDpiScale.DpiScaleY;
            }
        }

        /// <summary>
        /// A window already visible keeps the given target. A hidden one is first placed at the
        /// hidden edge so its slide starts from there. It is then shown and measured with unbounded
        /// height, so a height is available before ActualHeight is set.
        /// </summary>
        private double PrepareVisibleWindowForShow(double hiddenTop, double defaultTargetTop)
        {
            if (IsVisible)
            {
                return defaultTargetTop;
            }

            Top = hiddenTop;
            Show();
            UpdateLayout();
            Measure(new System.Windows.Size(ActualWidth > 0 ? ActualWidth : _originalWidth, double.PositiveInfinity));
            // The height used comes from ActualHeight if it is set, otherwise from the explicit
            // Height or the measured size, and never less than MinHeight.
            var desiredHeight = DesiredSize.Height > 0 ? DesiredSize.Height : MinHeight;
            var windowHeight = ActualHeight > 0
                ? ActualHeight
                : Math.Max(MinHeight, double.IsNaN(Height) ? desiredHeight : Height);
            return GetMouseAnchoredTopForCurrentScreen(windowHeight);
        }

        private double GetMouseAnchoredTopForCurrentScreen(double windowHeight)
        {
            // Positions the window relative to the cursor's screen, using that screen's DPI or the
            // window's DPI as a fallback.
            var anchorPoint = WindowsApiHelper.CursorPosition.GetCursorPosition();
            var screen = System.Windows.Forms.Screen.FromPoint(anchorPoint);
            try
            {
                var screenDpiScale = WindowsApiHelper.GetDpiScaleForScreen(screen);
                return WindowHelper.CalculateAnchoredTop(screen, anchorPoint, windowHeight, screenDpiScale.DpiScaleY);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Failed to get mouse anchored top from screen DPI, fallback to current window DPI. " + ex.Message);
                var currentWindowDpiScale = GetSafeWindowDpiScale();
                return WindowHelper.CalculateAnchoredTop(screen, anchorPoint, windowHeight, currentWindowDpiScale.DpiScaleY);
            }
        }

        private bool IsShowingWithAnimation => _windowAnimationController.IsShowing;

        private bool IsHidingWithAnimation => _windowAnimationController.IsHiding;

        private bool IsAnyAnimationRunning(bool includeHeightAnimation)
        {
            // The slide state alone counts unless height animations are included; every
            // height-deferral check in this file includes them.
            return _windowAnimationController.IsAnimating || (includeHeightAnimation && _windowAnimationController.IsSizeAnimating);
        }

        private bool CanHideAfterDeactivated()
        {
            // Never hides while the window is hidden, active again, pinned or still sliding in.
            if (!IsVisible || IsActive || _isPin || IsShowingWithAnimation)
            {
                return false;
            }

            // Treats a deactivation within 150 ms of the last activation as too early to hide.
            if ((DateTime.UtcNow - _lastActivatedAtUtc).TotalMilliseconds < DeactivatedHideDebounceMilliseconds)
            {
                return false;
            }

            // FindResource throws on a missing key, so this branch is taken only when the resource
            // exists but is not a ContextMenu.
            if (FindResource(SettingsMenuResourceKey) is not System.Windows.Controls.ContextMenu settingsMenu)
            {
                return true;
            }

            return !settingsMenu.IsOpen;
        }

        private void TrayWindow_Activated(object? sender, EventArgs e)
        {
            // Records the time for CanHideAfterDeactivated and cancels any hide already scheduled.
            _lastActivatedAtUtc = DateTime.UtcNow;
            CancelPendingHideAfterDeactivated("Activated");
        }

        private void TrayWindow_Deactivated(object? sender, EventArgs e)
        {
            LogUtil.Logger.Info("TrayWindow deactivated");
            // A pinned window ignores focus loss; it hides only when unpinned or asked to hide
            // directly.
            if (_isPin)
            {
                LogUtil.Logger.Info("TrayWindow is pinned, ignoring deactivation");
                return;
            }

            // Focus changes during the show slide are ignored, so the window cannot start hiding
            // while it is still coming in.
            if (IsShowingWithAnimation)
            {
                LogUtil.Logger.Warn("TrayWindow is showing with animation, ignoring deactivation");
                return;
            }

            //在显示窗口的时候，失去焦点走向线去隐藏窗口,做了这个处理以后滑动条的拖拽体验会好一些
            LogUtil.Logger.Info("TrayWindow deactivated and scheduling hide with debounce");
            ScheduleHideAfterDeactivated();
        }

        private void LoadTitleFont()
        {
            // A font that fails to load only logs, and the window keeps its default font.
            try
            {
                // 尝试从压缩包中加载字体
                System.Windows.Media.FontFamily? customFont = FontLoaderHelper.LoadFontFromZip("SourceHanSansCN-Regular.otf");

                // 如果成功加载字体，则应用到标题
                if (customFont != null)
                {
                    this.FontFamily = customFont;
                }
                else
                {
                    LogUtil.Logger.Warn("Failed to load font from zip, using fallback font");
                }
            }
            catch (Exception ex)
            {
                // 捕获任何可能的异常，确保应用程序不会崩溃
                LogUtil.Logger.Error("Error loading title font: " + ex.Message);
            }
        }

        private void PinButton_Click(object sender, RoutedEventArgs e)
        {
            // Unpinning swaps the icon and hides the window at once; pinning only swaps the icon.
            _isPin = !_isPin;
            if (!_isPin)
            {
                btnPin.Source = @"/res/TrayWindow/pushpin.svg";
                HideWithSlideAnimation();
            }
            else
            {
                btnPin.Source = @"/res/TrayWindow/close.svg";
            }

        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowContextMenu();
        }

        /// <summary>
        /// 显示上下文菜单。
        /// </summary>
        private void ShowContextMenu(bool forceReopenWhenOpen = false)
        {
            // If the menu is already open it is repositioned; it goes through the open path again
            // only when forced.
            if (FindResource(SettingsMenuResourceKey) is System.Windows.Controls.ContextMenu settingsMenu)
            {
                if (settingsMenu.IsOpen)
                {
                    RefreshContextMenuPlacement(settingsMenu);
                    if (!forceReopenWhenOpen)
                    {
                        return;
                    }
                }

                OpenContextMenu(settingsMenu);
            }
        }

        private void OpenContextMenu(System.Windows.Controls.ContextMenu settingsMenu)
        {
            // Layout runs first so the button and menu widths used for the offset are current.
            UpdateLayout();

            settingsMenu.PlacementTarget = SettingsButton;
            settingsMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            settingsMenu.HorizontalOffset = GetContextMenuRightAlignedHorizontalOffset(settingsMenu);
            settingsMenu.VerticalOffset = 0;
            // Only the newest open request stays queued; the open runs at ContextIdle priority,
            // and only if the window is still visible and the menu is still closed, so a forced
            // reopen of an open menu leaves it open.
            _pendingContextMenuOpenOperation?.Abort();
            _pendingContextMenuOpenOperation = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsVisible && !settingsMenu.IsOpen)
                {
                    settingsMenu.IsOpen = true;
                }
            }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Does nothing for a closed menu; for an open one it recomputes the right-aligned offset.
        /// </summary>
        private void RefreshContextMenuPlacement(System.Windows.Controls.ContextMenu settingsMenu)
        {
            if (!settingsMenu.IsOpen)
            {
                return;
            }

            settingsMenu.UpdateLayout();
            settingsMenu.HorizontalOffset = GetContextMenuRightAlignedHorizontalOffset(settingsMenu);

            // 触发一次布局刷新
            var offsetX = settingsMenu.HorizontalOffset;
            // Moving the offset by 0.1 and back makes the popup recompute its placement without
            // moving it in the end.
            settingsMenu.HorizontalOffset = offsetX + 0.1;
            settingsMenu.HorizontalOffset = offsetX;
        }

        private double GetContextMenuRightAlignedHorizontalOffset(System.Windows.Controls.ContextMenu settingsMenu)
        {
            var placementTargetWidth = SettingsButton.ActualWidth;
            // Width comes from ActualWidth if set, then DesiredSize when Width is unset, then
            // Width.
            var menuWidth = settingsMenu.ActualWidth > 0
                ? settingsMenu.ActualWidth
                : double.IsNaN(settingsMenu.Width)
                    ? settingsMenu.DesiredSize.Width
                    : settingsMenu.Width;

            // Until both sizes are known, the menu keeps a zero offset.
            if (placementTargetWidth <= 0 || menuWidth <= 0)
            {
                return 0;
            }

            // When MenuDropAlignment is false, the offset lines up the menu's right edge with the
            // button's right edge: a 32 px button and a 160 px menu give -128; when it is true the
            // offset is 0.
            if (!SystemParameters.MenuDropAlignment)
            {
                return placementTargetWidth - menuWidth;
            }

            var leftEdgeOffset = 0;
            return leftEdgeOffset;
        }

        /// <summary>
        /// 请求打开主窗口。
        /// </summary>
        private void ShowMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Only raises the event; what opens is decided by the subscriber.
            OpenRequested?.Invoke(this, EventArgs.Empty);
        }

        private void AppSetting_Click(object sender, RoutedEventArgs e)
        {
            SettingRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 导航到自定义功能页面。
        /// </summary>
        private void CustomFeatureMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Navigates the web view to the custom feature page and sends a feature-click metric
            // tagged with the menu item and the context menu.
            WidgetFrame.NavigateToCustomFeaturePage();
            global::Features.Metrics.Helper.DeliveryHelper.SendWithLudpAndUserInsight(VantageShellMetricsCreator.CreateFeatureClickMetric("CustomFeatureMenuItem", "ContextMenu"));
        }

        /// <summary>
        /// 请求退出应用。
        /// </summary>
        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Hide();//先隐藏，当然如果退出不需要这步，写这一句是为了让用户感觉退出速度快，然后再让上面的代码去退出，不然体验需要等一会
            // The menu is closed before the exit event is raised so it does not stay open over a
            // hidden window.
            if (FindResource(SettingsMenuResourceKey) is System.Windows.Controls.ContextMenu settingsMenu)
            {
                settingsMenu.IsOpen = false;
            }
            ExitRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnWidgeFrame_DomLoaded()
        {
            // A page load restarts the same debounce as visibility changes, so a freshly loaded
            // page receives the power-saving state too.
            _sendPowerSavingEventDebounceAction.Run();
        }

        private void SendPowerSavingEvent()
        {
            //发送省电事件
            bool isActivated = false;
            //为先刷新状态为的页面的差异性而发送事件，窗口已经隐藏就会不准确了,使用微软的判断是否激活API,见方法说明
            try
            {
                // Reads whether App.TrayWindow's native handle is the active window through the UI
                // dispatcher at Send priority; with no tray window, isActivated stays false.
                VantageUiDispatcher.Run(() =>
                {
                    if (App.TrayWindow != null)
                    {
                        isActivated = WindowsApiHelper.IsWindowActive(new System.Windows.Interop.WindowInteropHelper(App.TrayWindow).Handle);
                    }
                }, priority: DispatcherPriority.Send);

                // Power saving is the inverse of activation and is sent to the web layer as JSON
                // with a single isPowerSaving field.
                var isPowerSaving = !isActivated;
                LogUtil.Logger.Info($"SendPowerSavingEvent with isPowerSaving = {isPowerSaving}");
                VantageAPI.Instance.TrayWindowShell.DispatchEvent("traywindowpowersavingmode", SerializeUtil.ToJson(new { isPowerSaving }));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("SendPowerSavingWhenPageLoaded failed, error: " + ex.Message);
            }

        }

        //更新CPU和内存的状态栏
        internal void UpdateStatusText(double? cpu, double? memory)
        {
            // A null value shows "--"; other values use the default double text plus a percent
            // sign, so 12.5 becomes "12.5%".
            var cpuText = cpu == null ? "--" : cpu + "%";
            var memoryText = memory == null ? "--" : memory + "%";
            txtCpu.Text = cpuText;
            txtMemory.Text = memoryText;
        }

        /// <summary>
        /// Forces the open path even when the menu is already open, so its position is updated
        /// before it is shown.
        /// </summary>
        internal void PopupContextMenu()
        {
            //右键菜单打开的时候会阻塞渲染，所以需要先更新位置再打开右键菜单
            ShowContextMenu(forceReopenWhenOpen: true);
        }


        // 更新窗口位置的方法
        internal void UpdatePosition()
        {
            // 重置窗口尺寸为原始宽度
            Width = _originalWidth;
            // The width is reset to the XAML width and laid out, so the sizes read below match it.
            UpdateLayout();

            // 获取当前鼠标位置
            var anchorPoint = WindowsApiHelper.CursorPosition.GetCursorPosition();

            // 获取鼠标所在的屏幕
            System.Windows.Forms.Screen currentScreen = System.Windows.Forms.Screen.FromPoint(anchorPoint);

            // 获取当前屏幕的DPI设置
            DpiScale dpiScale;
            // Uses the DPI of the screen under the cursor, or the window's own DPI, or 1.0 when
            // that too is unavailable.
            try
            {
                dpiScale = WindowsApiHelper.GetDpiScaleForScreen(currentScreen);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Failed to get screen DPI in UpdatePosition, fallback to window DPI. " + ex.Message);
                dpiScale = GetSafeWindowDpiScale();
            }

            // 计算窗口宽度和高度（考虑DPI缩放）
            double windowWidth = ActualWidth > 0 ? ActualWidth : (double.IsNaN(Width) ? DesiredSize.Width : Width);
            // Height comes from ActualHeight if set, otherwise Height, or the desired size when
            // Height is NaN.
            double windowHeight = ActualHeight > 0 ? ActualHeight : (double.IsNaN(Height) ? DesiredSize.Height : Height);

            // Places the window from the cursor position, keeping it inside the cursor's screen,
            // with both DPI scales passed in.
            var position = WindowHelper.CalculateConstrainedPosition(currentScreen, anchorPoint, windowWidth, windowHeight, dpiScale.DpiScaleX, dpiScale.DpiScaleY);
            Left = position.targetLeft;
            Top = position.targetTop;
        }
        public bool PinButtonVisible
        {
            get
            {
                return btnPin.Visibility == Visibility.Visible;
            }
            set
            {
                // Setting it to false only collapses the button; the caption height stays as it
                // was.
                btnPin.Visibility = value ? Visibility.Visible : Visibility.Collapsed;

                if (value)
                {
                    //为了可视化难以调整加的上下间距
                    System.Windows.Shell.WindowChrome.GetWindowChrome(this).CaptionHeight = 35;
                }
            }
        }
    }
}
