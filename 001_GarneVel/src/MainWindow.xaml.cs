/*
 * Hosts the application's main WPF window and its system tray icon, and runs the window's life
 * cycle from launch to exit. The constructor parks the window off screen, may show a splash image
 * chosen by DPI, builds the tray icon and context menu, and wires window, display and home-page
 * events. The splash ends when the plugin reports the web app loaded or after 15 seconds, and both
 * paths call RestoreMainWindow. Closing, the StartUp launch and the focus-loss freeze timer do not
 * end the process: they feed a debounced action that disposes the home page's WebView controls
 * when the user is logged out and nothing else needs them, and App.ForceReCreateWebView then makes
 * NavigateToHomePage build a fresh HomePage. Exit runs InternalExit and kills the current process,
 * while UpdateAddin tears down the same way and relaunches the executable once dependencies report
 * ready or 30 seconds pass.
 */
using ElbeVo.Interfaces.Interfaces.BaiyingInterfaces;
using ElbeVo.Interfaces.Models;
using GarneVel.Dependency;
using GarneVel.InjectionObject;
using GarneVel.Protocol;
using GarneVel.ViewModel;
using GarneVel.Views;
using GarneVel.Views.Dependency;
using Vanara.PInvoke;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Windows.ApplicationModel.Activation;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel.Config;
using GarneVel.Features.Metrics.MetricEventCreator;
using Features.Metrics.Helper;
using GarneVel.Utilities;
using GarneVel.Helper;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using ColorConverter = System.Windows.Media.ColorConverter;
using MenuItem = System.Windows.Controls.MenuItem;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using Screen = System.Windows.Forms.Screen;
using System.Windows.Media;
using System.ComponentModel;
using Windows.UI.ViewManagement;
using Navigation = System.Windows.Navigation;
using SplashScreen = System.Windows.SplashScreen;
using Windows.System;
using Microsoft.Win32;

namespace GarneVel
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These three pages are created on first use by the matching Navigate method and reused on
        /// later calls, so each error page is built at most once per window.
        /// </summary>
        private InstallDependencyPage _installDependencyPage;
        private WebView2ExceptionPage _webView2RuntimeExceptionPage;
        private InstallRootCertPage _installCertRootPage;
        /// <summary>
        /// Recorded from the first tray icon's height only; later SetNotifyIcon calls leave it
        /// alone because it is written only while still zero.
        /// </summary>
        public static int notifyIconHeight;
        /// <summary>
        /// Created by SetNotifyIcon. Closing and the freeze timer keep it visible, and InternalExit
        /// hides and disposes it.
        /// </summary>
        public static System.Windows.Forms.NotifyIcon notifyIcon = null;
        /// <summary>
        /// Launch-phase flag shared by the splash timer, OnWebAppLoaded and RestoreMainWindow.
        /// While it is true, the next normal restore turns on the taskbar button, centers the
        /// window on the primary screen and then clears the flag.
        /// </summary>
        public static bool _isLaunchStart = false;
        private System.Drawing.Icon normalIcon;

        private Thread _memoryUsageMonitorThread;
        /// <summary>
        /// One-shot dispatcher timer started when the window loses focus and stopped when it
        /// regains it. It stays null when the plugin reports the feature off.
        /// </summary>
        private DispatcherTimer _freezLBYTimer;    
        /// <summary>
        /// Starts as true and is replaced by the plugin's answer during construction if a
        /// main-window plugin exists.
        /// </summary>
        private bool _isFreezLBYTimer = true;

        public static MainWindow Intense { get; set; }

        /// <summary>
        /// Reports a launch from the tray to metrics and user insight. OpenWndFromNotifyIcon runs
        /// it only when the window was minimized or hidden, and the DebounceAction receives 500 as
        /// its interval.
        /// </summary>
        private readonly DebounceAction sendStartFromTrayEvent = new(() =>
        {
            // (Metrics) Send app launch event to metrics service
            DeliveryHelper.SendWithShell(AppLaunchMetricsCreator.CreateAppLaunchEvent(AppLaunchType.StartFromTray, false));

            // (UserInsight) Send app launch event to user insight
            DeliveryHelper.SendLaunchUserInsight(AppLaunchType.StartFromTray);
        }, 500);

        /// <summary>
        /// Stays true until a command-line tray launch or the splash timeout clears it. The timeout
        /// restores the window only while it is still true.
        /// </summary>
        public static bool _loading = true;

        public static bool hasInitImThreadPool = false;
        /// <summary>
        /// NotifyIcon_MouseMove does nothing unless this is true.
        /// </summary>
        private bool isBlinking = false;

        /// <summary>
        /// Set by the three error-page navigations and cleared by NavigateToHomePage. KillWebView
        /// returns early while it is set, so an install or error page is never torn down.
        /// </summary>
        private bool _failedToLoad = false;
        /// <summary>
        /// Built in the constructor around KillWebView with 8 * 1000 = 8000 passed as the
        /// DebounceAction interval. Every hide path goes through Run rather than calling
        /// KillWebView directly.
        /// </summary>
        private DebounceAction _killWebViewAction;

        private ContextMenu _contextMenu;

        /// <summary>
        /// Created lazily on the first right click that uses the tray window, mirrored into
        /// App.TrayWindow, and cleared from both places when it closes.
        /// </summary>
        private TrayWindow _trayWindow;
        /// <summary>
        /// Set to the foreground window handle on each tray mouse move while blinking.
        /// </summary>
        public static nint iconPtr = 0;
        public static nint messagePtr = 0;

        /// <summary>
        /// Guards reads of MousePoints in NotifyIcon_MouseMove.
        /// </summary>
        public static object locker { get; set; } = new object();
        public static int IsInIconSecond = 0;
        /// <summary>
        /// Slot 0 is overwritten every 10 ms by the thread started in StartMousetraJectoryThread.
        /// </summary>
        public static System.Drawing.Point[] MousePoints = new System.Drawing.Point[2];
        /// <summary>
        /// Static, so at most one cursor-sampling loop is started per process.
        /// </summary>
        private static bool IsRunningMouseThread = false;

        private MainViewModel _mainViewModel;

        /// <summary>
        /// Set to null when closed, which makes CloseSplashScreen safe to call repeatedly.
        /// </summary>
        private SplashScreen _splashScreen;
        /// <summary>
        /// One-shot timer that fires once, MaxSplashTime milliseconds after the splash is shown.
        /// </summary>
        private System.Threading.Timer _splashTimer;

        /// <summary>
        /// Held in a field so the fallback relaunch timer created by UpdateAddin stays referenced
        /// until it fires.
        /// </summary>
        private System.Threading.Timer _updateAddinTimer;

        private const int MaxSplashTime = 15000; // max waiting time 15 s
        private SnapLayoutHelper _snaplayoutHelper;
        private bool _isTrayWindowResetPending;
        /// <summary>
        /// True while the window sits at 100000,100000. The first install or error-page navigation
        /// and the first normal restore clear it, and display-change repositioning and the freeze
        /// toast are skipped while it is set.
        /// </summary>
        public bool IsSetWindowOutofScreen = false; 
        /// <summary>
        /// Holds IsVisible only for the span of RestoreMainWindow when it is called from
        /// OpenWndFromNotifyIcon. If the window was already visible, the WebView scale nudge is
        /// skipped.
        /// </summary>
        private bool _openWindowIsVisibleCache = false;
        private Vanara.PInvoke.RECT wechatRect;
        /// <summary>
        /// Cursor position captured on each tray mouse move while blinking.
        /// </summary>
        private System.Drawing.Point LastPoint;

        /// <summary>
        /// The order matters here: threads first, then the off-screen position before any show,
        /// then the splash, then the tray icon before the context menu, because the menu setup
        /// subscribes to the icon's Click event.
        /// </summary>
        public MainWindow()
        {
            Vantage.Utilities.LogUtil.Logger.Info($"[Startup] MainWindow ctor started: {DateTime.Now:O}");

            // The periodic memory trim thread and the one-shot trim that runs 10 s later both
            // start before InitializeComponent.
            this.MonitorMemoryUsage();
            this.ReduceMemoryUsageeOnce();

            InitializeComponent();
            // The window is moved off screen before anything shows it, so a tray launch never
            // flashes it. SetWindowCenterIfNeeded or RestoreMainWindow brings it back later.
            this.SetWindowOutofScreen();
            // Returns at once for StartUp or Start_to_tray launches. Otherwise it shows the splash
            // and arms the 15 s timeout.
            this.ShowSplashScreen();
            SetNotifyIcon();
            InitializeContextMenu();
            this.Closing += MainWindow_Closing;
            this.Activated += VantageMainWindow_Activated;
            this.Deactivated += VantageMainWindow_Deactivated;
            // A HomePage may already exist before the window does. NavigateToHomePage removes
            // these handlers and adds them again whenever it replaces the page.
            if (App.HomePage != null)
            {
                App.HomePage.CloseAppHandler += MainWindow_ClosedApp;
                App.HomePage.ActiveNewWindowHandler += MainWindow_Active;
            }
            this.Loaded += MainWindow_Loaded;
            // Static system event, removed again in InternalExit so the window is not kept alive
            // by it.
            SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;

            // Blocks construction until the plugin answers whether the freeze timer is enabled.
            InitializeFreezeBaiYingTimer();
            _mainViewModel = MainViewModel.Instance;
            this.DataContext = _mainViewModel;

            _killWebViewAction = new DebounceAction(KillWebView, 8 * 1000);
            ThemeManager.Instance.ApplyTheme();
            _snaplayoutHelper = new SnapLayoutHelper(this, btnMaximize);
            // The plugin receives the window only after every event above is wired.
            BaiyingPlugin.Instance.MainwindowPlugin?.OnMainWindowInitialize(this);

            Vantage.Utilities.LogUtil.Logger.Info($"[Startup] MainWindow ctor ended: {DateTime.Now:O}");
        }


        /// <summary>
        /// Removes itself from the plugin event so it runs once per subscription. It then closes
        /// the splash and marks the launch phase, so RestoreMainWindow shows the taskbar button and
        /// centers the window.
        /// </summary>
        private void OnWebAppLoaded()
        {
            if(BaiyingPlugin.Instance.MainwindowPlugin!=null)
                 BaiyingPlugin.Instance.MainwindowPlugin.OnWebAppLoaded -= OnWebAppLoaded;
            CloseSplashScreen();
            _isLaunchStart = true;
            RestoreMainWindow();
        }
        /// <summary>
        /// Manual start location stops WPF from overriding Top and Left. At 100000,100000 the
        /// window lies beyond any working area and has no taskbar button.
        /// </summary>
        private void SetWindowOutofScreen()
        {
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            IsSetWindowOutofScreen = true;

            this.Top = 100000;
            this.Left = 100000;
            this.ShowInTaskbar = false;
        }
        /// <summary>
        /// Sends two Dependency-contract commands in sequence, Attach and then Is-Ready.
        /// </summary>
        private void AttachService()
        {
            NotifyServcie("Attach");
            NotifyServcie("Is-Ready");
        }
        private void ShowSplashScreen()
        {
            Vantage.Utilities.LogUtil.Logger.Info($"[Startup] ShowSplashScreen called: {DateTime.Now:O}");
            // The executable path comes first in this array, and Contains matches whole elements,
            // so "StartUp" must be passed as a separate argument.
            string[] commands = Environment.GetCommandLineArgs();
            if (commands.Contains("StartUp") || commands.Contains("Start_to_tray"))
            {
                // No splash and no timeout. Setting the launch flag means the first normal restore
                // will still center the window and show its taskbar button.
                _loading = false;
                _isLaunchStart = true;
                return;
            }

            // Attach is sent here only on the splash path. Tray launches attach later through
            // RestoreMainWindow or the tray icon.
            NotifyServcie("Attach");
            var dpiInfo = VisualTreeHelper.GetDpi(this);
            var assembly = Assembly.GetExecutingAssembly();
            string resDpi;

            // Picks the splash image by horizontal DPI scale. For example, 1.0 gives HD, 1.25 and
            // 1.5 give 1x (1.5 is not greater than 1.5), 1.75 and 2.0 give 4K, and anything below
            // 1.0 falls to 1x.
            if (dpiInfo.DpiScaleX > 1.5)
            {
                resDpi = "4K";
            }
            else if (dpiInfo.DpiScaleX == 1)
            {
                resDpi = "HD";
            }
            else
            {
                resDpi = "1x";
            }

            // Resource path inside the executing assembly, for example
            // res/Launchers/Launcher-HD.png.
            var gridurl = "res/Launchers/Launcher-" + resDpi + ".png";
            this._splashScreen = new SplashScreen(assembly, gridurl);
            // Show(false, false) turns off auto-close and topmost, so the splash stays up until
            // Close is called here, in the timeout, or in CloseSplashScreen.
            _splashScreen.Show(false, false);
            // Runs on a thread-pool thread once after MaxSplashTime. If the web app already
            // loaded, or no plugin exists and RestoreMainWindow ran, _isLaunchStart is true and
            // the callback does nothing.
            _splashTimer = new System.Threading.Timer((state) =>
            {
                if (_isLaunchStart)
                {
                    return;
                }

                // Both the splash and the window belong to the UI dispatcher, so the timeout work
                // is marshalled there.
                this.Dispatcher.BeginInvoke(() =>
                {
                    // Only a timeout that arrives while loading is still pending restores the
                    // window. The inner check guards against a web-app-loaded signal that arrived
                    // between the two threads.
                    if (_loading)
                    {
                        _loading = false;
                        if (!_isLaunchStart)
                        {
                            _isLaunchStart = true;
                            RestoreMainWindow();
                        }
                    }

                    // Null-conditional because CloseSplashScreen may already have closed and
                    // cleared it.
                    _splashScreen?.Close(TimeSpan.Zero);
                    Vantage.Utilities.LogUtil.Logger.Info($"[Startup] ShowSplashScreen closed: {DateTime.Now:O}");
                });
                _splashTimer?.Dispose();
            }, null, MaxSplashTime, Timeout.Infinite);

            // Subscribed after the timer is armed. Without a plugin, the timeout or
            // RestoreMainWindow's plugin-less branch closes the splash.
            if (BaiyingPlugin.Instance.MainwindowPlugin != null)
                BaiyingPlugin.Instance.MainwindowPlugin.OnWebAppLoaded += OnWebAppLoaded;
        }

        /// <summary>
        /// Passes each minimize, maximize or restore to the plugin after WPF has applied it.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);

            BaiyingPlugin.Instance.MainwindowPlugin?.HandleWindowStateChange(this.WindowState);
        }

        /// <summary>
        /// The plugin hook runs before the view model initializes, and the theme is applied a
        /// second time now that the visual tree exists.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            BaiyingPlugin.Instance.MainwindowPlugin?.MainWindowLoaded(sender, e);
            MainViewModel.Instance.Initialize();
            ThemeManager.Instance.ApplyTheme();
        }

        /// <summary>
        /// A close request raised by HomePage ends the whole process, unlike the window's own
        /// Closing event.
        /// </summary>
        private void MainWindow_ClosedApp(object sender, object e)
        {
            Exit();
        }

        /// <summary>
        /// Fire-and-forget trim on a thread-pool task 10 s after construction. Any exception is
        /// logged rather than left unobserved.
        /// </summary>
        private void ReduceMemoryUsageeOnce()
        {
            //Create new thread to trigger
            _ = Task.Run(async () =>
              {
                  try
                  {
                      await Task.Delay(10000); // 10s after start, release the memory
                      MemoryUsageHelper.FreeVantageMemory();

                      Vantage.Utilities.LogUtil.Logger.Info("Delay to FreeBaiyingMemory after one min");
                  }
                  catch (Exception ex)
                  {
                      Vantage.Utilities.LogUtil.Logger.Error("Delay to FreeBaiyingMemory Error" + ex.Message);
                  }
              });
        }

        /// <summary>
        /// Background thread, so it never keeps the process alive at exit.
        /// </summary>
        private void MonitorMemoryUsage()
        {
            // Initialize and start the memory usage monitor thread
            _memoryUsageMonitorThread = new Thread(MemoryUsageMonitorThread);
            _memoryUsageMonitorThread.IsBackground = true;
            _memoryUsageMonitorThread.Name = "MemoryUsageMonitorThread";
            _memoryUsageMonitorThread.Start();
        }

        /// <summary>
        /// The reset event is local and never set, so each Wait returns false after 300 s. Memory
        /// is therefore freed every five minutes for the life of the process.
        /// </summary>
        private void MemoryUsageMonitorThread()
        {
            using (ManualResetEventSlim resetEvent = new ManualResetEventSlim(false))
            {
                while (!resetEvent.Wait(TimeSpan.FromSeconds(300)))
                {
                    Vantage.Utilities.LogUtil.Logger.Info("ShellPerformanceLog: FreeMemory in schedule");

                    // Free memory
                    MemoryUsageHelper.FreeVantageMemory();
                }
            }
        }

        /// <summary>
        /// Inclusive on all four edges of wechatRect, so a point exactly on the border counts as
        /// inside.
        /// </summary>
        private bool IsMouseOverWeChatTray(Vanara.PInvoke.POINT mousePosition)
        {
            return mousePosition.X >= wechatRect.Left && mousePosition.X <= wechatRect.Right &&
                       mousePosition.Y >= wechatRect.Top && mousePosition.Y <= wechatRect.Bottom;
        }

        /// <summary>
        /// Builds a new NotifyIcon each time it is called and replaces the static reference. The
        /// icon image is loaded from the ElbeVo assembly through a pack URI.
        /// </summary>
        public void SetNotifyIcon()
        {
            notifyIcon = new System.Windows.Forms.NotifyIcon();
            notifyIcon.Text = "百应";

            var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/ElbeVo;component/res/baiying.ico", UriKind.Absolute)).Stream;
            notifyIcon.Icon = new System.Drawing.Icon(iconStream);
            notifyIcon.Visible = true;

            notifyIcon.MouseClick += NotifyIcon_MouseClick;
            notifyIcon.MouseDoubleClick += NotifyIcon_MouseDoubleClick;
            notifyIcon.MouseMove += NotifyIcon_MouseMove;
            // Only the first icon's height is kept (see notifyIconHeight).
            if (notifyIconHeight == 0)
            {
                notifyIconHeight = notifyIcon.Icon.Height;
            }

            normalIcon = notifyIcon.Icon;
        }

        /// <summary>
        /// Public entry to the debounced WebView teardown, so callers share the same 8 s debounce.
        /// </summary>
        public void StartToKillWebViewAction()
        {
            _killWebViewAction.Run();
        }

        /// <summary>
        /// Converts the window's DIP bounds to screen units with ScreenHelper.ToScreenDpi and tests
        /// p against them inclusively. A hidden or collapsed window never matches.
        /// </summary>
        public bool IsWindowFocus(Window window, System.Drawing.Point p)
        {
            return window.Visibility == Visibility.Visible
                && (p.X >= ScreenHelper.ToScreenDpi(window.Left) && p.X <= ScreenHelper.ToScreenDpi(window.Width) + ScreenHelper.ToScreenDpi(window.Left))
                && (p.Y >= ScreenHelper.ToScreenDpi(window.Top) && p.Y <= ScreenHelper.ToScreenDpi(window.Height) + ScreenHelper.ToScreenDpi(window.Top));
        }

        /// <summary>
        /// A blank string is logged and ignored. Otherwise the string is parsed with WPF's
        /// ColorConverter, for example "#FF0000" or "Red", and a format exception is caught and
        /// logged as a warning.
        /// </summary>
        public void ChangeBorderColor(string colorStr)
        {
            if (string.IsNullOrWhiteSpace(colorStr))
            {
                Vantage.Utilities.LogUtil.Logger.Warn("Border color is null or empty");
                return;
            }

            try
            {
                _ = (System.Windows.Media.Color)ColorConverter.ConvertFromString(colorStr);
            }
            catch (Exception exp)
            {
                Vantage.Utilities.LogUtil.Logger.Warn($"Tried to convert color failed, invalid color {colorStr}, error: {exp.Message}");
            }
        }

        public void NavigateToInstallPage(String url)
        {
            // Brings a parked window to the center first, because an install page must be visible
            // even during a tray launch.
            SetWindowCenterIfNeeded();
            if (_installDependencyPage == null)
            {
                _installDependencyPage = new InstallDependencyPage();

            }

            // Loads the URL into the cached page before showing it in the frame.
            _installDependencyPage.NavigateTo(url);
            frameNavigation.Navigate(_installDependencyPage);
            ((MainWindow)Application.Current.MainWindow)?.HideSplashAnimation();
            // Marks the failure so a pending KillWebView leaves this page alone.
            _failedToLoad = true;
        }

        /// <summary>
        /// Same pattern as the install page, but takes no URL because the page has nothing to load.
        /// </summary>
        public void NavigateToWebView2ExceptionPage()
        {
            SetWindowCenterIfNeeded();
            if (_webView2RuntimeExceptionPage == null)
            {
                _webView2RuntimeExceptionPage = new WebView2ExceptionPage();
            }

            frameNavigation.Navigate(_webView2RuntimeExceptionPage);
            _failedToLoad = true;
        }

        /// <summary>
        /// Same pattern as NavigateToInstallPage, for the root-certificate install page.
        /// </summary>
        public void NavigateToInstallCertRootPage(String url)
        {
            SetWindowCenterIfNeeded();
            if (_installCertRootPage == null)
            {
                _installCertRootPage = new InstallRootCertPage();
            }

            _installCertRootPage.NavigateTo(url);
            frameNavigation.Navigate(_installCertRootPage);
            ((MainWindow)Application.Current.MainWindow)?.HideSplashAnimation();

            _failedToLoad = true;
        }

        /// <summary>
        /// After KillWebView sets App.ForceReCreateWebView, the old HomePage is unhooked and
        /// dropped, and a new one is built and subscribed. The splash animation covers the reload
        /// until it is hidden.
        /// </summary>
        public void NavigateToHomePage(string url)
        {
            if (App.ForceReCreateWebView)
            {
                App.ForceReCreateWebView = false;

                ShowSplashAnimation();

                if (App.HomePage != null)
                {
                    // The handlers are removed before the reference is cleared, so the discarded
                    // page cannot close the app or activate windows later.
                    App.HomePage.CloseAppHandler -= MainWindow_ClosedApp;
                    App.HomePage.ActiveNewWindowHandler -= MainWindow_Active;
                }
                App.HomePage = null;
            }

            if (App.HomePage == null)
            {
                App.HomePage = new HomePage();
                App.HomePage.CloseAppHandler += MainWindow_ClosedApp;
                App.HomePage.ActiveNewWindowHandler += MainWindow_Active;
            }

            App.HomePage.Url = url;

            frameNavigation.Navigate(App.HomePage);
            // Removes the previous journal entry so the frame does not keep an old or error page
            // alive.
            frameNavigation.NavigationService.RemoveBackEntry();
            // Reaching the home page ends any failure state, which lets KillWebView act again.
            _failedToLoad = false;
        }

        /// <summary>
        /// The splash animation and the frame content swap visibility through two view-model flags.
        /// </summary>
        public void ShowSplashAnimation()
        {
            MainViewModel.Instance.ShowFrameNavigation = false;
            MainViewModel.Instance.ShowSplashAnimation = true;
        }

        public async void HideSplashAnimation()
        {
            MainViewModel.Instance.ShowFrameNavigation = true;
            MainViewModel.Instance.ShowSplashAnimation = false;
        }

        /// <summary>
        /// Grows the window by one device pixel expressed in DIPs and shrinks it back. The
        /// resulting layout passes push the current scale to the WebView. For example, if
        /// ToScreenDpi(1) returns 1.5, Width rises by about 0.667 and then returns to its old
        /// value.
        /// </summary>
        private void fixWebviewScaleRatio()
        {
            try
            {
                var w = Application.Current.MainWindow;
                var screenDpi1 = ScreenHelper.ToScreenDpi(1);

                w.Width += 1 / screenDpi1;
                w.Width -= 1 / screenDpi1;
            }
            catch (Exception ex)
            {
                Vantage.Utilities.LogUtil.Logger.Error("fixWebviewScaleRatio error:" + ex.Message);
            }
        }

        /// <summary>
        /// Safe to call repeatedly. Disposing the timer here keeps a later timeout from restoring
        /// the window a second time.
        /// </summary>
        public void CloseSplashScreen()
        {
            if (_splashScreen != null)
            {
                _splashScreen.Close(TimeSpan.Zero);
                _splashScreen = null;

                _splashTimer?.Dispose();
            }
        }
        /// <summary>
        /// Centers on the primary screen only the first time after the window was parked, then
        /// clears the flag so later error navigations keep the user's position.
        /// </summary>
        private void SetWindowCenterIfNeeded()
        {
            if (IsSetWindowOutofScreen)
            {
                SetWindowCenter(true);
                IsSetWindowOutofScreen = false;
            }
        }

        /// <summary>
        /// Holds App.LockKillWebView for the whole method, so a restore never interleaves with the
        /// WebView disposal in KillWebView.
        /// </summary>
        public void RestoreMainWindow(VantageActivationArgs args = null)
        {
            lock (App.LockKillWebView)
            {
                // Without a plugin, no web-app-loaded event will arrive, so the launch phase is
                // marked and the splash closed here.
                if (BaiyingPlugin.Instance.MainwindowPlugin == null) 
                {
                    _isLaunchStart = true;
                    CloseSplashScreen();
                }
                Vantage.Utilities.LogUtil.Logger.Info("MianWindow start args:" + args?.Arguments);
                // A null args makes Arguments null, so both tray branches are skipped and the
                // window opens normally.
                if (args?.Arguments == "Start_to_tray")
                {
                    // Start_to_tray leaves the window parked and hidden. It only trims memory and
                    // detaches from the service.
                    MemoryUsageHelper.FreeVantageMemory();
                    // do not restore window, notify vantage service to detach vantage shell so that we can use newest version vantage shell next time being
                    NotifyServcie("Detach");
                    return;
                }

                if (args?.Arguments == "StartUp")
                {
                    MemoryUsageHelper.FreeVantageMemory();
                    // start to tray, we won't change the window size, we just hide it
                    if (!this.ShowInTaskbar)
                    {
                        // do not restore window, notify vantage service to detach vantage shell so that we can use newest version vantage shell next time being
                        NotifyServcie("Detach");
                        _isLaunchStart = true;

                        // The handler is removed before it is added, so repeated StartUp
                        // activations leave exactly one subscription. The WebView is then dropped
                        // once the window becomes hidden.
                        if (this.IsVisible)
                        {
                            this.IsVisibleChanged -= MainWindow_IsVisibleChanged;
                            this.IsVisibleChanged += MainWindow_IsVisibleChanged;
                        }
                        else
                        {
                            // Already hidden, so the debounced teardown is queued at once.
                            _killWebViewAction.Run();
                        }
                        Vantage.Utilities.LogUtil.Logger.Info("RestoreMainWindow SilenceUpgradeAddinRequest 1");
                        UpgradeBusiness.SilenceUpgradeAddinRequest();
                        Vantage.Utilities.LogUtil.Logger.Info("RestoreMainWindow SilenceUpgradeAddinRequest 2");
                    }

                    return;
                }

                // Open main window exactly normal
                Vantage.Utilities.LogUtil.Logger.Info("MianWindow start execute by");
                // First real show after a tray launch or splash: adds the taskbar button and
                // centers on the primary screen before showing.
                if (_isLaunchStart)
                {
                    this.ShowInTaskbar = true;
                    _isLaunchStart = false;
                    SetWindowCenter(true);
                }

                // A minimized window is shown again and returned to Normal, so the next check
                // treats it like a normal window.
                if (this.WindowState == WindowState.Minimized)
                {
                    this.ShowInTaskbar = true;
                    this.Show();
                    this.WindowState = WindowState.Normal;
                    ThreadPool.QueueUserWorkItem((_) =>
                    {
                        Task.Delay(1000);
                    });
                }

                var windowHandle = new WindowInteropHelper(Application.Current.MainWindow).Handle;

                // Attach is sent and the window shown and focused only in Normal or Maximized
                // state. IsSetWindowOutofScreen is cleared because the window is now on screen.
                if (this.WindowState == WindowState.Maximized || this.WindowState == WindowState.Normal)
                {
                    AttachService();
                    this.Show();
                    this.Focus();
                    IsSetWindowOutofScreen = false;
                }

                this.Activate();

                // A normal window that was not already visible gets the scale nudge. A maximized
                // window instead gets the taskbar-cover fix.
                if (this.WindowState != WindowState.Maximized)
                {
                    if (_openWindowIsVisibleCache == false)
                    {
                        fixWebviewScaleRatio();
                    }
                }
                else
                {
                    WindowHelper.FixCoverTaskBarWhenMaxmized(this);
                }

                // If KillWebView disposed the WebView earlier, the home page is rebuilt at the
                // root route now that the window is visible.
                if (App.ForceReCreateWebView)
                {
                    NavigateToHomePage(ConfigAgent.RouteRoot);
                }
            }
        }

        /// <summary>
        /// Setting Topmost to true and back to false lifts the window to the top of the z-order
        /// without leaving it pinned above other windows.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            this.Topmost = true;
            this.Topmost = false;
        }

        /// <summary>
        /// A lighter restore used for "main" activation requests from HomePage. It does no
        /// centering, sends no service attach and does not touch the taskbar flag.
        /// </summary>
        public void ActiveMainWindow(VantageActivationArgs args = null)
        {
            if (this.WindowState == WindowState.Minimized)
            {
                this.WindowState = WindowState.Normal;
            }

            this.Activate();
            if (this.WindowState == WindowState.Maximized || this.WindowState == WindowState.Normal)
            {
                this.Show();
            }
        }

        /// <summary>
        /// Converts the chosen screen's pixel working area into DIPs, shrinks the window to its
        /// minimum size when it does not fit, and then centers it. For example, a 2560x1400 px
        /// working area at 1.25 scale becomes 2048x1120 DIP, and a window 1136 wide gets Left =
        /// (2048 - 1136) / 2 = 456 plus the area's left edge.
        /// </summary>
        public void SetWindowCenter(bool usePrimaryScreen = false)
        {
            // when current screen != primary screen and you set window width and height base on primary screen height and width
            // window will show one more times. This is the defects.
            var curScreen = usePrimaryScreen
                ? Screen.PrimaryScreen ?? Screen.FromHandle(new WindowInteropHelper(this).Handle)
                : Screen.FromHandle(new WindowInteropHelper(this).Handle);

            System.Windows.DpiScale dpi;
            try
            {
                dpi = WindowsApiHelper.GetDpiScaleForScreen(curScreen);
            }
            catch (Exception)
            {
                // This is a workround for the known issue:
                // https://developercommunity.visualstudio.com/t/unhandled-exception-of-type-systemargumentexcep/1497337
                // https://github.com/dotnet/wpf/issues/4710
                // GetDpiForMonitor sometimes has an error like "Error	HRESULT E_FAIL has been returned from a call to a COM component".
                // For safety, get windows' dpi and use it if error.
                Vantage.Utilities.LogUtil.Logger.Warn("Failed to get DPI scaling factor, falling back to get current window's dpi");
                dpi = VisualTreeHelper.GetDpi(this);
            }

            // Each pixel coordinate is divided by its axis scale, so the rectangle matches the
            // units of Left, Top and ActualWidth.
            var workingArea = new System.Windows.Rect(
                    curScreen.WorkingArea.Left / dpi.DpiScaleX,
                    curScreen.WorkingArea.Top / dpi.DpiScaleY,
                    curScreen.WorkingArea.Width / dpi.DpiScaleX,
                    curScreen.WorkingArea.Height / dpi.DpiScaleY);

            // If the current size of home page is large than working area,
            if (ActualWidth > workingArea.Width && ActualWidth > MinWidth)
            {
                Width = MinWidth;
            }
            if (ActualHeight > workingArea.Height && ActualHeight > MinHeight)
            {
                Height = MinHeight;
            }

            if (ActualWidth > workingArea.Width)
            {
                Left = workingArea.Left;
            }
            else
            {
                Left = (workingArea.Width - ActualWidth) / 2 + workingArea.Left;
            }

            if (ActualHeight > workingArea.Height)
            {
                Top = workingArea.Top;
            }
            else
            {
                Top = (workingArea.Height - ActualHeight) / 2 + workingArea.Top;
            }
        }

        /// <summary>
        /// Posted to the UI dispatcher, so the debounce callback can come from any thread.
        /// </summary>
        private void KillWebView()
        {
            VantageUiDispatcher.RunAsync(() =>
            {
                if (_failedToLoad)
                {
                    return;
                }

                MainWindow w = Application.Current.MainWindow as MainWindow;
                lock (App.LockKillWebView)
                {
                    try
                    {
                        HomePage home = App.HomePage;
                        // The WebView is dropped only if all of these hold: the user is logged
                        // out, the shell's whitelist is empty, the main window is not visible, and
                        // no NewPopupWindow has been initialized.
                        if (!BaiyingLoginManager.GetInstance().IsLoggedIn
                            && !VantageAPI.Instance.Shell.PreventKillWebViewWhiteList.Any()
                            && w.Visibility != Visibility.Visible
                            && !NewPopupWindow.IsWindowInitliaized)
                        {
                            // A null plugin counts as not intercepting, so teardown goes ahead.
                            if (BaiyingPlugin.Instance.MainwindowPlugin?.SizeToTrayInterceptState != true)
                            {
                                var webview2 = home.webView;
                                var newwebview2 = home.newwebview2;

                                // Set before any disposal, so a restore that takes the lock next
                                // rebuilds the HomePage.
                                App.ForceReCreateWebView = true;
                                home.FreeHomePageResource();
                                //Memory usage optimization
                                home.ActiveNewWindowHandler -= w.MainWindow_Active;

                                Vantage.Utilities.LogUtil.Logger.Trace("Start Dispose webview" + webview2.GetHashCode());
                                // Waits for the HomePage's initialization signal before disposing,
                                // while still holding the lock on the UI thread.
                                home.WebViewInitializedEvent.WaitOne();
                                webview2?.Dispose();
                                newwebview2?.Dispose();
                                Vantage.Utilities.LogUtil.Logger.Trace("End Dispose webview" + webview2.GetHashCode());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Vantage.Utilities.LogUtil.Logger.Error(e.Message);
                    }
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Cancels the close, so the window only hides and the process stays in the tray. Teardown
        /// is then queued and the helper process, service attachment and memory are released in
        /// turn.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.HideWindow();
            e.Cancel = true;
            try
            {
                BaiyingPlugin.Instance.MainwindowPlugin?.MainWindowClosing();
                notifyIcon.Visible = true;
                _killWebViewAction.Run();
                KillProcess();        
                NotifyServcie("Detach");
                MemoryUsageHelper.FreeVantageMemory();
            }
            catch(Exception ex)
            {
                Vantage.Utilities.LogUtil.Logger.Error("Try to hide window error:" + ex.Message);

            }
        }

        /// <summary>
        /// A normal, on-screen window is recentered at once. A minimized one is recentered on its
        /// next restore. Maximized or parked windows are left as they are.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            Vantage.Utilities.LogUtil.Logger.Info("Display settings changed, repositioning window");

            if (this.WindowState == WindowState.Normal && IsSetWindowOutofScreen == false)
            {
                RepositionWindow();
            }
            else if (this.WindowState == WindowState.Minimized)
            {
                // Removed before being added, so repeated display changes while minimized leave
                // one handler.
                StateChanged -= OnRestoreRecenter;
                StateChanged += OnRestoreRecenter;
            }
        }

        /// <summary>
        /// If DisposeSafely throws, the references are cleared here so no broken window stays in
        /// _trayWindow or App.TrayWindow.
        /// </summary>
        private void DisposeTrayWindow(string reason)
        {
            if (_trayWindow == null)
            {
                return;
            }

            Vantage.Utilities.LogUtil.Logger.Info($"Dispose tray window. reason={reason}");
            try
            {
                _trayWindow.DisposeSafely();
            }
            catch (Exception ex)
            {
                Vantage.Utilities.LogUtil.Logger.Warn($"Dispose tray window failed. {ex.Message}");
                ClearTrayWindowReferences();
            }
        }

        /// <summary>
        /// Unhooks the four tray handlers, clears both references, then forces a full aggressive
        /// collection and waits for finalizers so the window's memory is reclaimed right away.
        /// </summary>
        private void ClearTrayWindowReferences()
        {
            if (_trayWindow == null)
            {
                return;
            }

            DetachTrayWindowHandlers(_trayWindow);
            _trayWindow = null;
            App.TrayWindow = null;
            GC.Collect(2, GCCollectionMode.Aggressive);
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// One-shot: it unsubscribes only when the state becomes Normal, so a restore straight to
        /// Maximized keeps it waiting.
        /// </summary>
        private void OnRestoreRecenter(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Normal)
            {
                Vantage.Utilities.LogUtil.Logger.Info("Window restored, repositioning after minimize");
                RepositionWindow();
                StateChanged -= OnRestoreRecenter;
            }
        }
        /// <summary>
        /// Runs at ContextIdle so it executes after the dispatcher's pending layout and render
        /// work. It centers on the window's current screen.
        /// </summary>
        private void RepositionWindow()
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    SetWindowCenter();

                    // fixWebviewScaleRatio sets Width on the WPF wrapper, which the
                    // WPF layout will propagate to the WebView2 child via WM_WINDOWPOSCHANGED.
                    // This is safe as long as we only do it when the window is visible and in Normal state.
                    if (this.IsVisible && this.WindowState == WindowState.Normal)
                    {
                        fixWebviewScaleRatio();
                    }

                    Vantage.Utilities.LogUtil.Logger.Info("Window repositioned successfully");
                }
                catch (Exception ex)
                {
                    Vantage.Utilities.LogUtil.Logger.Error($"Failed to reposition window: {ex}");
                }
            }, DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Subscribed by RestoreMainWindow's StartUp branch. Once the window is hidden during the
        /// launch phase, it queues the WebView teardown and unsubscribes.
        /// </summary>
        private void MainWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Vantage.Utilities.LogUtil.Logger.Info($"MainWindow_IsVisibleChanged, IsVisible: {IsVisible}");
            if (_isLaunchStart && !this.IsVisible)
            {
                this.IsVisibleChanged -= MainWindow_IsVisibleChanged;
                Vantage.Utilities.LogUtil.Logger.Info("Start to kill web view action");
                _killWebViewAction.Run();
            }
        }

        /// <summary>
        /// A double click also raises MouseClick, so OpenWndFromNotifyIcon can run twice. The
        /// second run finds the window already visible.
        /// </summary>
        private void NotifyIcon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            OpenWndFromNotifyIcon();
        }

        private void NotifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            try
            {
                // Only the left button opens the window. Right clicks reach NotifyIcon_Click
                // through the Click event.
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    OpenWndFromNotifyIcon();
                }
            }
            catch (Exception ex)
            {
                Vantage.Utilities.LogUtil.Logger.Error("error when click to show window " + ex.Message);
            }
        }

        /// <summary>
        /// restorePage is captured before RestoreMainWindow changes the state, so the tray-launch
        /// metric is sent only when the window really came back from minimized or hidden.
        /// </summary>
        public void OpenWndFromNotifyIcon()
        {
            try
            {
                bool restorePage = this.WindowState == WindowState.Minimized || this.Visibility == Visibility.Hidden;

                // Set needed explicity in restore main window because we show the pages after loading button clicked
                _openWindowIsVisibleCache = this.IsVisible;
                RestoreMainWindow();
                _openWindowIsVisibleCache = false;

                // Attach is sent again after the restore, even when RestoreMainWindow already sent
                // it.
                NotifyServcie("Attach");

                if (restorePage)
                {
                    sendStartFromTrayEvent.Run();
                }
            }
            catch (Exception ex)
            {
                Vantage.Utilities.LogUtil.Logger.Error("OpenWndFromNotifyIcon error: " + ex.Message);
            }
        }
        /// <summary>
        /// If the primary screen's height equals its work-area height, for example when nothing
        /// reserves space, every point counts as in the taskbar. Otherwise a point counts only if
        /// it lies below WorkingArea.Height: with a 1080 screen and a 1040 working area, Y = 1050
        /// is in and Y = 1000 is not.
        /// </summary>
        public static bool IsInTaskBar(System.Drawing.Point p)
        {
            if (System.Windows.SystemParameters.PrimaryScreenHeight - System.Windows.SystemParameters.WorkArea.Height <= 0) return true;
            Rectangle tmpRC;
            tmpRC = Screen.PrimaryScreen.WorkingArea;
            int TaskBarTop = tmpRC.Height;     //获取任务栏距顶距离
            if (p.Y > TaskBarTop)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts at most one sampler per process. The loop on the pool thread stores the cursor
        /// position every 10 ms and never ends.
        /// </summary>
        public void StartMousetraJectoryThread()
        {
            if (IsRunningMouseThread)
                return;
            else
                IsRunningMouseThread = true;
            ThreadPool.QueueUserWorkItem((_) =>
            {
                while (true)
                {
                    MousePoints[0] = WindowsApiHelper.CursorPosition.GetCursorPosition();
                    Thread.Sleep(10);
                }
            });
        }

        /// <summary>
        /// Runs only while isBlinking is set. It makes sure the sampler is running, records the
        /// foreground window and cursor, and copies the sampled point under the lock.
        /// </summary>
        private void NotifyIcon_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!isBlinking) return;
            StartMousetraJectoryThread();
            iconPtr = WindowsApiHelper.GetForegroundWindow();
            IsInIconSecond = 0;

            System.Drawing.Point p1 = WindowsApiHelper.CursorPosition.GetCursorPosition();
            LastPoint.X = p1.X; LastPoint.Y = p1.Y;
            System.Drawing.Point point = new System.Drawing.Point();
            lock (locker)
            {
                point.X = MousePoints[0].X;
                point.Y = MousePoints[0].Y;
            }
        }

        /// <summary>
        /// Only the string payload "main" activates the window. Other values are ignored.
        /// </summary>
        public void MainWindow_Active(object sender, object e)
        {
            if (e.ToString() == "main")
            {
                ActiveMainWindow();
            }
        }

        /// <summary>
        /// The context menu is a XAML resource named "contextMenu". Its widget item's visibility is
        /// settled asynchronously.
        /// </summary>
        private void InitializeContextMenu()
        {
            notifyIcon.Click += NotifyIcon_Click;
            _contextMenu = (ContextMenu)this.FindResource("contextMenu");

            // open widget menu
            this.CheckIfShouldDisplayShowWidgetMenuItem();
        }

        private void CheckIfShouldDisplayShowWidgetMenuItem()
        {
            Task.Run(async () =>
            {
                var value = HypothesisHelper.GetHypothesisResult(@"{
                    ""and"": [
                    { "">"": [{ ""InstalledAppVersion"": ""AlraNix"" }, ""0.0.0.0""] },
                    { "">"": [{ ""InstalledAppVersion"": ""EvritraAdaptiveModesAddin"" }, ""0.0.0.0""] },
                    { ""!="": [{ ""var"": ""HypothesisGroups.ITDM_DisableAmoHotKey""},""true""]},
                    { ""=="":[{""var"": ""HypothesisGroups.AdaptiveModes""},""true""] }
                    ]
                }");

                // bool.TryParse accepts "true" or "True". Null or any other text gives false and
                // collapses the item.
                var shouldShowWidget = bool.TryParse(value, out bool valueBool) && valueBool;

                await GarneVel.Dependency.VantageUiDispatcher.RunAsync(() =>
                {
                    MenuItem openWidgetMenuItem = null;

                    // Finds the item by its XAML Name. If it is absent, nothing changes.
                    foreach (var item in _contextMenu.Items)
                    {
                        if (item is MenuItem menuItem && menuItem.Name == "openWidgetMenuItem")
                        {
                            openWidgetMenuItem = menuItem;
                            break;
                        }
                    }

                    if (openWidgetMenuItem != null)
                    {
                        openWidgetMenuItem.Visibility = shouldShowWidget ? Visibility.Visible : Visibility.Collapsed;
                    }
                }, DispatcherPriority.Send);
            });
        }


        // 托盘右击下拉菜单
        private void NotifyIcon_Click(object sender, EventArgs e)
        {
            // 确保点击的是右击
            if (e is System.Windows.Forms.MouseEventArgs && ((System.Windows.Forms.MouseEventArgs)e).Button == System.Windows.Forms.MouseButtons.Right)
            {
                // Uses the tray window when it is enabled and dependencies are ready. If the tray
                // window throws, the same click falls back to the context menu.
                if (IsTrayWindowSupported())
                {
                    try
                    {
                        ShowTrayWindow();
                    }
                    catch (Exception ex)
                    {
                        Vantage.Utilities.LogUtil.Logger.Warn($"Show tray window failed, fallback to context menu. {ex.Message}");
                        ShowNotifyIconContextMenu();
                    }
                }
                else
                {
                    ShowNotifyIconContextMenu();
                }
            }
        }

        /// <summary>
        /// Creates the tray window once, wires it, initializes its status text with nulls and
        /// publishes it as App.TrayWindow. Later calls return at once.
        /// </summary>
        private void EnsureNotifyIconPopupWindow()
        {
            Vantage.Utilities.LogUtil.Logger.Info("EnsureNotifyIconPopupWindow");
            if (_trayWindow != null)
            {
                return;
            }

            _trayWindow = new TrayWindow();
            AttachTrayWindowHandlers(_trayWindow);
            _trayWindow.UpdateStatusText(null, null);
            App.TrayWindow = _trayWindow;
            Vantage.Utilities.LogUtil.Logger.Info("TrayWindow created and event handlers attached");
        }

        private void AttachTrayWindowHandlers(TrayWindow trayWindow)
        {
            trayWindow.OpenRequested += TrayWindow_OpenRequested;
            trayWindow.SettingRequested += TrayWindow_SettingRequested;
            trayWindow.ExitRequested += TrayWindow_ExitRequested;
            trayWindow.Closed += TrayWindow_Closed;
        }

        private void DetachTrayWindowHandlers(TrayWindow trayWindow)
        {
            trayWindow.OpenRequested -= TrayWindow_OpenRequested;
            trayWindow.SettingRequested -= TrayWindow_SettingRequested;
            trayWindow.ExitRequested -= TrayWindow_ExitRequested;
            trayWindow.Closed -= TrayWindow_Closed;
        }

        /// <summary>
        /// Ignores Closed from any window other than the current one, so a stale instance cannot
        /// clear a newer tray window.
        /// </summary>
        private void TrayWindow_Closed(object sender, EventArgs e)
        {
            if (!ReferenceEquals(sender, _trayWindow))
            {
                return;
            }

            ClearTrayWindowReferences();
            Vantage.Utilities.LogUtil.Logger.Info("TrayWindow closed and references cleared");
        }
        /// <summary>
        /// The tray window's three actions reuse the context-menu handlers, so both share behavior
        /// and metrics.
        /// </summary>
        private void TrayWindow_OpenRequested(object sender, EventArgs e)
        {
            showMenuItem_Click(sender, new RoutedEventArgs());
        }

        private void TrayWindow_SettingRequested(object sender, EventArgs e)
        {
            settingMenuItem_Click(sender, new RoutedEventArgs());
        }

        private void TrayWindow_ExitRequested(object sender, EventArgs e)
        {
            exitMenuItem_Click(sender, new RoutedEventArgs());
        }

        private void ShowTrayWindow()
        {
            Vantage.Utilities.LogUtil.Logger.Info("ShowTrayWindow called");
            // Captured before EnsureNotifyIconPopupWindow, which may create the window. The
            // position is recomputed only when the window was not already visible.
            var alreadyShown = _trayWindow != null && _trayWindow.IsVisible;
            EnsureNotifyIconPopupWindow();
            if (!alreadyShown)
            {
                Vantage.Utilities.LogUtil.Logger.Info("The traywindow already shown, updating position");
                _trayWindow?.UpdatePosition();
            }
            _trayWindow?.ShowWithSlideAnimation();
        }

        /// <summary>
        /// &amp;&amp; short-circuits, so the blocking dependency check runs only when the
        /// hypothesis flag is on.
        /// </summary>
        private static bool IsTrayWindowSupported()
        {
            return IsTrayWindowHypothesisEnabled() && IsServiceAvailable();
        }

        private static bool IsTrayWindowHypothesisEnabled()
        {
            var enableTrayWindow = HypothesisHelper.GetHypothesisResult(@"{ ""var"": ""HypothesisGroups.ITDM_ShowTrayWindow""}");
            var result = bool.TryParse(enableTrayWindow, out var value) && value;
            return result;
        }

        private static bool IsServiceAvailable()
        {
            // Blocks the calling thread on the async dependency check. ConfigureAwait(false) lets
            // the task finish without posting back to this blocked thread.
            var dependencyStatus = DependencyAgent.IsDependencyReady().ConfigureAwait(false).GetAwaiter().GetResult();
            if (dependencyStatus.IsWebView2RuntimeReady && dependencyStatus.IsVantageSvcReady && dependencyStatus.IsRootCertReady)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null placementTarget, or one in another window, opens the menu at the mouse. A target
        /// inside this window anchors the menu 4 px above it.
        /// </summary>
        private void ShowNotifyIconContextMenu(System.Windows.FrameworkElement placementTarget = null)
        {
            try
            {
                // The _contextMenu will missing the openWidgetMenuItem randomly, I guess it is complete object not ready at the very beginning
                // Check the hypothesis and see if we should display the open widget entry so that we can have the _contextMenu.Items ready.
                CheckIfShouldDisplayShowWidgetMenuItem();
                Vantage.Utilities.LogUtil.Logger.Info("NotifyIcon_Click CheckIfShouldDisplayShowWidgetMenuItem finished");

                // force update the style, don't know why it can't "dynamically" work, but this is currently the only way
                _contextMenu.Style = null;
                _contextMenu.Style = (Style)this.FindResource("ContextMenuStyle");               
                UpdateMenuItemsStyle();

                bool isGlobalMenu = placementTarget == null || Window.GetWindow(placementTarget) != this;

                _contextMenu.PlacementTarget = isGlobalMenu ? null : placementTarget;
                _contextMenu.Placement = isGlobalMenu ? System.Windows.Controls.Primitives.PlacementMode.MousePoint : System.Windows.Controls.Primitives.PlacementMode.Top;
                _contextMenu.HorizontalOffset = 0;
                _contextMenu.VerticalOffset = isGlobalMenu ? 0 : -4;
                _contextMenu.IsOpen = true;
                Vantage.Utilities.LogUtil.Logger.Info("NotifyIcon_Click _contextMenu open");
                var presentationSource = System.Windows.PresentationSource.FromVisual(_contextMenu) as System.Windows.Interop.HwndSource;
                if (presentationSource != null)
                {
                    // Makes the popup's window the foreground window so it can take focus after
                    // being opened from the tray.
                    WindowsApiHelper.SetForegroundWindow(presentationSource.Handle);
                }
                _contextMenu.Focus();
            }
            catch (Exception ex)
            {
                Vantage.Utilities.LogUtil.Logger.Warn($"Show notify icon context menu failed. {ex.Message}");
            }
        }       
        
        /// <summary>
        /// Each item is cast to MenuItem, so the menu must contain only MenuItem entries. Any other
        /// entry throws, which ShowNotifyIconContextMenu catches.
        /// </summary>
        private void UpdateMenuItemsStyle()
        {
            var menuItemStyle = (Style)this.FindResource("MenuItemStyle");
            foreach (MenuItem item in _contextMenu.Items)
            {
                FrameworkElement element = item as MenuItem;
                element.Style = null;
                element.Style = menuItemStyle;
            }
        }

        #region 菜单事件
        /// <summary>
        /// 托盘设置
        /// </summary>
        private async void settingMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // async void, so every failure, including the protocol handler's, has to be caught
            // here.
            try
            {
                BaiyingPlugin.Instance.MainwindowPlugin?.SettingContextMenu();

                NotifyServcie("Attach");
                VantageActivationArgs args = new VantageActivationArgs()
                {
                    Kind = ActivationKind.Protocol,
                    Uri = new Uri("byo://setup"),
                };
                await Protocol.Protocol.ProtocolManager.GetInstance().HandleProtocolAsync(args);
                RestoreMainWindow(args);

                //点击设置菜单
                DeliveryHelper.SendWithLudpAndUserInsight(VantageShellMetricsCreator.CreateFeatureClickMetric("SettingsMenuItem", "ContextMenu"));
            }
            catch (Exception ex)
            {
                Vantage.Utilities.LogUtil.Logger.Warn(ex.Message);
            }
        }

        /// <summary>
        /// 托盘退出
        /// </summary>
        private async void exitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            //点击退出菜单
            DeliveryHelper.SendWithLudpAndUserInsight(VantageShellMetricsCreator.CreateFeatureClickMetric("ExitAppMenuItem", "ContextMenu"));

            // The menu is closed and collapsed before teardown starts, so it does not stay on
            // screen while the process exits.
            _contextMenu.IsOpen = false;
            _contextMenu.Visibility = Visibility.Collapsed;

            BaiyingPlugin.Instance.MainwindowPlugin?.ExitContextMenu();
            // The widget Disable request is queued on a pool thread and not awaited before Exit
            // kills the process.
            ExitWidget();
            Exit();
        }        

        /// <summary>
        /// Tears down everything except the process itself. In order, it removes the display hook,
        /// disposes the tray window, lets the plugins exit and unload, hides and disposes the
        /// window and tray icon, stops audio monitoring, detaches from the service and kills the
        /// helper process. Exit and UpdateAddin decide how the process ends.
        /// </summary>
        private void InternalExit()
        {
            SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
            this.DisposeTrayWindow("App exit");
            BaiyingPlugin.Instance.AppPlugin?.ExitApp();
            Vantage.Utilities.LogUtil.Logger.Info("Enter Exit()");
            this.Hide();
            MainViewModel.Instance.Dispose();
            BaiyingPlugin.Instance.Unload();

            // The icon is hidden before disposal so it leaves the notification area right away.
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            
            try
            {
                Vantage.Utilities.LogUtil.Logger.Info("Enter MainWindow_ClosedApp() - StopMonitor");
                VantageAPI.Instance.AudioClient.StopMonitor();
            }
            catch (Exception ex)
            {
                Vantage.Utilities.LogUtil.Logger.Warn(ex.Message);
            }

            Vantage.Utilities.LogUtil.Logger.Info("Enter MainWindow_ClosedApp() - Detach");
            NotifyServcie("Detach");

            Vantage.Utilities.LogUtil.Logger.Info("Enter MainWindow_ClosedApp() - killProcess");
            KillProcess();

            Vantage.Utilities.LogUtil.Logger.Info("Enter MainWindow_ClosedApp() - Exit");
        }

        /// <summary>
        /// Kills the current process immediately after cleanup, without going through
        /// Application.Shutdown.
        /// </summary>
        public void Exit()
        {
            InternalExit();
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// 托盘显示
        /// </summary>
        private void showMenuItem_Click(object sender, RoutedEventArgs e)
        {
            BaiyingPlugin.Instance.MainwindowPlugin?.OpenContextMenu();
            OpenWndFromNotifyIcon();

            //点击打开菜单
            DeliveryHelper.SendWithLudpAndUserInsight(VantageShellMetricsCreator.CreateFeatureClickMetric("OpenAppMenuItem", "ContextMenu"));
        }

        /// <summary>
        /// Scans every running process and kills the first whose name contains the substring
        /// "ValdeRel", then stops. Any exception, such as access denied on another process, ends
        /// the scan and is logged.
        /// </summary>
        private void KillProcess()
        {
            try
            {
                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcesses())
                {
                    if (p.ProcessName.Contains("ValdeRel"))
                    {
                        p.Kill();
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Vantage.Utilities.LogUtil.Logger.Error("Get Process error" + e.Message);
            }
        }

        /// <summary>
        /// Opens a new RpcClient for each command and sends JSON with Contract "Dependency".
        /// Failures are logged and swallowed, so callers always continue.
        /// </summary>
        private void NotifyServcie(string command)
        {
            try
            {
                Vantage.Utilities.LogUtil.Logger.Info("NotifyService " + command);
                var request = new Request() { Contract = "Dependency", Command = command };
                var vantageService = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                vantageService.MakeRequest(request.ToJson());
            }
            catch (System.Exception ex)
            {
                Vantage.Utilities.LogUtil.Logger.Warn($"Notify VantageService error, ErrMsg: {ex.Message}");
            }
        }

        #endregion

        /// <summary>
        /// Focus stops the freeze countdown and losing focus starts it, so only a continuous
        /// stretch without focus triggers low-energy mode.
        /// </summary>
        private void VantageMainWindow_Activated(object sender, EventArgs e)
        {
            StopFreezeBaiYingTimer();
        }

        private void VantageMainWindow_Deactivated(object sender, EventArgs e)
        {

            StartFreezeBaiYingTimer();

        }

        /// <summary>
        /// Scales the design minimum by the system text scale and only ever raises the window's
        /// minimums. For example, a factor of 1.25 gives 1420 x 826.25.
        /// </summary>
        private void UpdateWindowMinSize()
        {
            var win = Application.Current.MainWindow;
            if(win == null)
            {
                return;
            }

           
            var textScaleFactor = new UISettings().TextScaleFactor;
            double MinHeight = textScaleFactor * 661;
            double MinWidth = textScaleFactor * 1136;
            if (win.MinWidth < MinWidth)
                win.MinWidth = MinWidth;
            if (win.MinHeight < MinHeight)
                win.MinHeight = MinHeight;
        }

        /// <summary>
        /// Reads the plugin's answer synchronously through .Result. When it is false, or no timer
        /// is wanted, the timer stays null and the start and stop calls do nothing.
        /// </summary>
        private void InitializeFreezeBaiYingTimer()
        {
            Task<PluginResult<bool>> getBaiYingFreezeTimeTask = BaiyingPlugin.Instance.MainwindowPlugin?.IsFreezLBYTimer();
            if(getBaiYingFreezeTimeTask != null)
                _isFreezLBYTimer = getBaiYingFreezeTimeTask.Result.Data;
            if (!_isFreezLBYTimer)
                return;
            _freezLBYTimer = new(DispatcherPriority.Send, Application.Current.Dispatcher)
            {
                Interval = TimeSpan.FromMinutes(RegisterHelper.GetAutoHideTimeSetting())
            };
            _freezLBYTimer.Tick += (object? sender, EventArgs args) =>
            {
                // A visible consent dialog postpones low-energy mode. The timer keeps running and
                // ticks again after another interval.
                if (ConsentDialogHelper.IsConsentDialogVisible())
                {
                    Vantage.Utilities.LogUtil.Logger.Info("Skip entering low energy mode because a consent dialog is visible.");
                    return;
                }
                if (RegisterHelper.GetAlwaysShowAppSetting())
                {
                    // With "always show" on and the plugin intercepting, the timer stops for good
                    // until the next deactivation. A null plugin counts as not intercepting.
                    if (BaiyingPlugin.Instance.MainwindowPlugin?.SizeToTrayInterceptState ?? false) // 此功能关闭或者非大件不走这个分支
                    {
                        StopFreezeBaiYingTimer();
                        Vantage.Utilities.LogUtil.Logger.Info("BaiYing is in SizeToTrayInterceptState, no need to enter low energy mode.");
                        return;
                    }
                }
                Vantage.Utilities.LogUtil.Logger.Info("BaiYing is going to enter low energy mode since it lost focus for a long time. ");

                // Stopped before acting, so each deactivation produces at most one low-energy
                // transition.
                StopFreezeBaiYingTimer();
                if (!this.IsVisible)
                {
                    Vantage.Utilities.LogUtil.Logger.Info("BaiYing window is not visible, already in low energy mode, skip kill webview, hide window, popup toast message.");
                }
                else
                {
                    KillWebViewActionPart();
                    HideWindow();

                    if (!IsSetWindowOutofScreen)
                    {
                        // The toast reads a file and makes a blocking RPC, so it runs on a pool
                        // thread. A parked window gets no toast.
                        _ = Task.Run(PopupFreezeBaiYingToastMessage);
                    }
                }
            };
        }

        /// <summary>
        /// The same release sequence as MainWindow_Closing without hiding or the plugin hook. The
        /// tray icon is made visible so the user can reopen the app.
        /// </summary>
        public void KillWebViewActionPart()
        {
            try
            {
                // Display baiying notify icon
                notifyIcon.Visible = true;
                _killWebViewAction.Run();
                KillProcess();
                NotifyServcie("Detach");
                MemoryUsageHelper.FreeVantageMemory();
            }
            catch (Exception e)
            {
                Vantage.Utilities.LogUtil.Logger.Error(e.Message);
            }
        }

        private void StartFreezeBaiYingTimer()
        {
            // The "always show" registry setting prevents the countdown from starting at all.
            if (RegisterHelper.GetAlwaysShowAppSetting())
                return;
            if (!_isFreezLBYTimer || _freezLBYTimer == null) 
                return;
           
            if (_freezLBYTimer.IsEnabled == false)
            {
                _freezLBYTimer.Start();
            }
        }

        private void StopFreezeBaiYingTimer()
        {
            if (! _isFreezLBYTimer || _freezLBYTimer == null) 
                return;
            if (_freezLBYTimer.IsEnabled == true)
            {
                _freezLBYTimer.Stop();
            }
        }

        /// <summary>
        /// Sends the contents of msg.txt from the application directory as a popup-message payload.
        /// A missing file throws, and the exception is logged.
        /// </summary>
        private void PopupFreezeBaiYingToastMessage()
        {
            try
            {
                if (App.HasUserDisbaledNotifyMinimization())
                {
                    Vantage.Utilities.LogUtil.Logger.Info("No need to notify user since user has disabled the minimization notification.");
                    return;
                }

                var messageStr = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "msg.txt"));
                var rpcClient = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                var toastRequest = new Request()
                {
                    Contract = "SystemManagement.Messaging",
                    Command = "Popup-Message",
                    Payload = messageStr
                };
                var toastResponse = rpcClient.MakeRequest(toastRequest.ToJson());
                Vantage.Utilities.LogUtil.Logger.Info($"PopupFreezeBaiYingToastMessage: Response: {toastResponse}");
            }
            catch (Exception e)
            {
                Vantage.Utilities.LogUtil.Logger.Error("Exception while PopupFreezeBaiYingToastMessage. ErrMsg:" + e.Message);
            }
        }

        private void frameNavigation_Navigated(object sender, Navigation.NavigationEventArgs e)
        {
            // Removes the previous journal entry after each navigation, so the frame never holds
            // more than the current page.
            if (frameNavigation.CanGoBack)
            {
                frameNavigation.RemoveBackEntry();
            }
        }

        /// <summary>
        /// On the UI thread it unloads the plugin and runs InternalExit, triggers a dependency
        /// install, then polls every 5 s and relaunches the executable once all three dependencies
        /// are ready. For example, with the install at t=0 and checks at 0, 5, 10 and so on, the
        /// timer relaunches anyway at 30 s if readiness never arrives.
        /// </summary>
        public void UpdateAddin()
        {
            VantageUiDispatcher.Run(() =>
            {
                BaiyingPlugin.Instance.AppPlugin?.OnUnload();
                InternalExit();

                var cancelTokenSource = new CancellationTokenSource();
                _updateAddinTimer = new Timer(state =>
                {
                    // Cancelling makes the pending Task.Delay throw, which ends the polling loop
                    // before the process is killed.
                    cancelTokenSource.Cancel();
                    System.Diagnostics.Process.Start(Environment.ProcessPath);
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }, null, 30 * 1000, Timeout.Infinite);

                Task.Run(async () =>
                {
                    var rpcClient = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

                    try
                    {
                        // Anonymous object serialized with the ToJson extension. Only Contract and
                        // Command are sent.
                        var dependencyInstallRequest = new
                        {
                            Contract = "Dependency",
                            Command = "TriggerInstall",
                        };

                        rpcClient.MakeRequest(dependencyInstallRequest.ToJson());

                        while (!cancelTokenSource.Token.IsCancellationRequested)
                        {
                            var dependencyStatus = await DependencyAgent.IsDependencyReady();
                            if (dependencyStatus.IsRootCertReady && dependencyStatus.IsVantageSvcReady && dependencyStatus.IsWebView2RuntimeReady)
                            {
                                System.Diagnostics.Process.Start(Environment.ProcessPath);
                                System.Diagnostics.Process.GetCurrentProcess().Kill();
                            }

                            // The 5 s wait honors the same token, so the fallback timer interrupts
                            // it. The resulting cancellation exception lands in the catch below.
                            await Task.Delay(5 * 1000, cancelTokenSource.Token);
                        }
                    }
                    catch (Exception e)
                    {
                        Vantage.Utilities.LogUtil.Logger.Warn($"metric warning: {e.Message}");
                    }
                }, cancelTokenSource.Token);
            }, null, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Hide sets Visibility to Hidden, which OpenWndFromNotifyIcon later treats as a restore
        /// from the tray.
        /// </summary>
        public void HideWindow()
        {
            this.Hide();
        }

        /// <summary>
        /// The widget Enable request runs on a pool thread. The click metric is sent only after the
        /// request returns without throwing.
        /// </summary>
        private void openWidgetMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Task.Run(() =>
            {
                var rpcClient = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                var request = new Request()
                {
                    Contract = "BaiyingWidget",
                    Command = "Enable"
                };

                try
                {
                    var response = rpcClient.MakeRequest(request.ToJson());
                    DeliveryHelper.SendWithLudpAndUserInsight(VantageShellMetricsCreator.CreateFeatureClickMetric("OpenWidgetMenuItem", "ContextMenu"));
                    Vantage.Utilities.LogUtil.Logger.Info($"OpenWidget response: {response}");
                }
                catch (Exception exp)
                {
                    Vantage.Utilities.LogUtil.Logger.Error($"OpenWidget error: {exp.Message}");
                }
            });
        }

        /// <summary>
        /// Sends the matching Disable request on a pool thread. Errors are logged and never reach
        /// the caller.
        /// </summary>
        private void ExitWidget()
        {
            Task.Run(() =>
            {
                var rpcClient = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                var request = new Request()
                {
                    Contract = "BaiyingWidget",
                    Command = "Disable"
                };

                try
                {
                    var response = rpcClient.MakeRequest(request.ToJson());
                    Vantage.Utilities.LogUtil.Logger.Info($"OpenWidget response: {response}");
                }
                catch (Exception exp)
                {
                    Vantage.Utilities.LogUtil.Logger.Error($"OpenWidget error: {exp.Message}");
                }
            });
        }
    }
}
