/*
 * Hosts a WebView2 browser inside a WPF user control, loads the configured tray-window web app,
 * and falls back to offline mode when the network, certificate pinning, a critical resource or the
 * load time fails. When the WebView is first loaded, InitWebView builds the browser environment
 * and then signals _webViewInitializedEvent. Navigate waits for that signal on a pool thread and
 * sets the offline and untrusted flags on the shared WebView2RequestInterceptor. It then hands off
 * to NavigateUrl on the UI thread, which arms a five-second timer. Failed navigations, failing
 * critical responses and timer ticks switch to offline mode and re-navigate without rearming the
 * timer. An optional SwitchEnvHelper type, found by reflection, supplies environment switching and
 * extension hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GarneVel.Config;
using GarneVel.Controls;
using GarneVel.Dependency;
using GarneVel.Features.Metrics;
using GarneVel.Features.Metrics.MetricEventCreator;
using GarneVel.Features.Metrics.Services;
using GarneVel.InjectionObject;
using GarneVel.InjectionObject.Components;
using static GarneVel.InjectionObject.Components.HotkeyWrapper;
using GarneVel.InjectionObject.Components.RpcClients;
using GarneVel.Utilities;
using Microsoft.Web.WebView2.Core;
using Evritra.VantageService.Utilities;
using Features.Metrics.Helper;
using GarneVel.Features.Network;

namespace GarneVel.Views;

public partial class WidgetPage : UserControl
{
    /// <summary>
    /// Instance of a type named SwitchEnvHelper found by reflection, or null when no such type
    /// exists or its constructor threw; while null, every ExecuteMethodInSwitchEnvHelper call
    /// returns null.
    /// </summary>
    private object _switchEnvHelper;
    /// <summary>
    /// Starts unsignaled and InitWebView sets it whether initialization succeeds or throws.
    /// Navigate blocks its pool thread on it with no timeout, while FreeResource waits at most two
    /// seconds.
    /// </summary>
    private readonly ManualResetEvent _webViewInitializedEvent;
    /// <summary>
    /// Regex patterns tested against the path of a failing main-app response; "." matches any
    /// character, so "main.*.js" matches "main.1a2b.js". The patterns are not anchored, so they may
    /// match anywhere in the path.
    /// </summary>
    private readonly List<string> _criticalResources;
    /// <summary>
    /// Host suffixes compared with EndsWith, ignoring case; a matching host is granted only the
    /// geolocation permission in WebView_PermissionRequested.
    /// </summary>
    private readonly List<string> _permissionRequestUrlList;
    /// <summary>
    /// Created in the constructor on the UI thread, so its Tick handler runs on the UI dispatcher.
    /// </summary>
    private DispatcherTimer _loadingTimeoutTimer;
    /// <summary>
    /// Cleared at each trusted top-level navigation start and set on DOMContentLoaded; the timeout
    /// tick reads it to tell a stalled load from a finished one.
    /// </summary>
    private bool _isDomContentLoaded;
    /// <summary>
    /// One-way flag set by FreeResource; Navigate and NavigateUrl check it so nothing navigates
    /// after disposal.
    /// </summary>
    private bool _isResourceFreed;
    private bool _isScaleRecoveryInProgress;
    private DateTime _lastScaleRecoveryTime;
    /// <summary>
    /// Backing value for Url, read again by Navigate, the timeout tick and the failure handlers, so
    /// every fallback reloads the same address.
    /// </summary>
    private string _url;
    public WidgetPage()
    {
        _webViewInitializedEvent = new ManualResetEvent(initialState: false);
        _criticalResources = new List<string> { "index.html", "styles.*.css", "main.*.js", "runtime.*.js", "polyfills.*.js", "scripts.*.js", "AnimatedSplashScreen.webm", "AnimatedSplashScreen.gif" };
        _permissionRequestUrlList = new List<string> { "pcsupport.example", "mall.example", "malltest.example" };
        // Must run before webView is used, because InitializeComponent creates that element from
        // the XAML.
        InitializeComponent();
        webView.Loaded += WebView_Loaded;
        // The timer has to exist before the Loaded and Unloaded hooks, because the Unloaded
        // handler and Navigate's later steps call Start and Stop on it.
        InitializeLoadingTimeOutTimer();
        base.Loaded += WidgetPage_Loaded;
        base.Unloaded += WidgetPage_Unloaded;
        _lastScaleRecoveryTime = DateTime.MinValue;
        // The reflection lookup runs once per page, and the result is cached for every hotkey and
        // init call.
        _switchEnvHelper = GetSwitchEnvHelper();
        webView.PreviewKeyDown += Hotkey_KeyDown;
    }

    /// <summary>
    /// Invoked at the end of each DOMContentLoaded, after the loading timer has been stopped.
    /// </summary>
    public Action OnDomLoaded { get; set; }

    /// <summary>
    /// Any non-blank assignment navigates, even when the value equals the current one; a null or
    /// whitespace value is only stored.
    /// </summary>
    public string Url
    {
        get
        {
            return _url;
        }
        set
        {
            _url = value;
            if (!string.IsNullOrWhiteSpace(_url))
            {
                Navigate();
            }
        }
    }

    /// <summary>
    /// Runs on every Loaded, so re-adding the page to the tree resets it to the route root and
    /// drops any customization route.
    /// </summary>
    private void WidgetPage_Loaded(object sender, RoutedEventArgs e)
    {
        Url = ConfigAgent.TrayWindowRouteRoot;
    }

    /// <summary>
    /// Appends the "#/customization" hash route to the root and does nothing while the root is
    /// blank.
    /// </summary>
    public void NavigateToCustomFeaturePage()
    {
        if (!string.IsNullOrWhiteSpace(ConfigAgent.TrayWindowRouteRoot))
        {
            Url = ConfigAgent.TrayWindowRouteRoot + "#/customization";
        }
    }

    private void WidgetPage_Unloaded(object sender, RoutedEventArgs e)
    {
        StopLoadingTimeOutTimer();
    }

    /// <summary>
    /// Runs once. The timer stops and the handlers are detached first, so no later Loaded or hotkey
    /// can start navigation. Waiting on the init event before Dispose keeps disposal from
    /// overlapping an InitWebView that is still running; if the two-second wait times out, disposal
    /// goes ahead anyway. Failures are logged and never rethrown.
    /// </summary>
    internal void FreeResource()
    {
        if (_isResourceFreed)
        {
            return;
        }
        _isResourceFreed = true;
        StopLoadingTimeOutTimer();
        base.Unloaded -= WidgetPage_Unloaded;
        base.Loaded -= WidgetPage_Loaded;
        webView.PreviewKeyDown -= Hotkey_KeyDown;
        try
        {
            webView.Stop();
        }
        catch (Exception ex)
        {
            LogUtil.Logger.Warn("Stop widget webview failed during disposal. " + ex.Message);
        }
        try
        {
            _webViewInitializedEvent.WaitOne(TimeSpan.FromSeconds(2.0));
            webView.Dispose();
        }
        catch (Exception ex2)
        {
            LogUtil.Logger.Warn("Dispose widget webview failed. " + ex2.Message);
        }
    }

    private void WebView_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes before initializing, so a second Loaded (for example after the control
        // re-enters the tree) cannot create a second environment.
        webView.Loaded -= WebView_Loaded;
        InitWebView();
    }

    /// <summary>
    /// Ctrl+Shift+F11, with the left-hand keys only, opens DevTools; F11 alone does nothing. Every
    /// other key goes to the switch helper with modifier state from either side, so Shift+D arrives
    /// as Key "d", ShiftKey true.
    /// </summary>
    private void Hotkey_KeyDown(object sender, KeyEventArgs e)
    {
        Key key = e.Key;
        if (key == Key.F11)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift))
            {
                webView.CoreWebView2?.OpenDevToolsWindow();
            }
        }
        else
        {
            VantageKeyEventArgs args = new VantageKeyEventArgs
            {
                Key = e.Key.ToString().ToLower(),
                CtrlKey = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl),
                ShiftKey = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift),
                AltKey = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)
            };
            SwitchEnvironment(args);
        }
    }

    /// <summary>
    /// Scans every type in the executing assembly, and the first one whose simple name matches
    /// wins, whatever its namespace. Activator.CreateInstance needs a public parameterless
    /// constructor; a missing type or a throwing constructor yields null.
    /// </summary>
    private object GetSwitchEnvHelper()
    {
        Type type = Assembly.GetExecutingAssembly().GetTypes()
            .FirstOrDefault(t => t.Name == "SwitchEnvHelper");

        if (type == null)
            return null;

        try
        {
            return Activator.CreateInstance(type);
        }
        catch (Exception ex)
        {
            LogUtil.Logger.Error($"GetSwitchEnvHelper error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The helper receives the WebView and the key data. A non-empty string it returns becomes the
    /// new Url, which starts Navigate, while null or an empty string leaves the page alone.
    /// </summary>
    private void SwitchEnvironment(VantageKeyEventArgs e)
    {
        object[] parameters = new object[] { webView, e };
        string switchTargetUrl = ExecuteMethodInSwitchEnvHelper("SwitchTrayWindowEnvironment", parameters)?.ToString();
        
        if (string.IsNullOrEmpty(switchTargetUrl)) return;

        Url = switchTargetUrl;
    }

    /// <summary>
    /// GetMethod(string) finds public methods only and throws on overloaded names; that exception,
    /// and any exception thrown by the invoked method, is logged here. Null comes back when the
    /// helper is missing, the method is missing, the call fails or the method itself returns null,
    /// and callers cannot tell these apart.
    /// </summary>
    private object ExecuteMethodInSwitchEnvHelper(string methodName, params object[] parameters)
    {
        if (_switchEnvHelper == null)
        {
            LogUtil.Logger.Info("SwitchEnvHelper is null, cannot execute method.");
            return null;
        }
        try
        {
            System.Reflection.MethodInfo method = _switchEnvHelper.GetType().GetMethod(methodName);
            if (method == null)
            {
                return null;
            }

            return method.Invoke(_switchEnvHelper, parameters);
        }
        catch (Exception ex)
        {
            LogUtil.Logger.Error($"ExecuteMethodInSwitchEnvHelper for {methodName} method, error: {ex.Message}");
            return null;
        }
    }

    private void Navigate()
    {
        if (_isResourceFreed)
        {
            LogUtil.Logger.Trace("widget webview is disposed. cancel Navigate");
            return;
        }
        // The work runs off the UI thread because it blocks on the init event and awaits the
        // certificate check.
        Task.Run(async () =>
        {
            LogUtil.Logger.Info("WidgetPage Navigate");
            _webViewInitializedEvent.WaitOne();
            // Worked cases: with the network down, offline mode is set and the reason is
            // "NetworkNotAvailable", while UntrustedNetwork keeps its earlier value. With the
            // network up and the pin check returning false, both flags become true and the reason
            // is "CertPinFailed". When the pin check passes, both flags are false and the reason
            // stays empty.
            string reason = string.Empty;
            if (!NetworkMonitorService.Instance.LastNetworkAvailable)
            {
                WebView2RequestInterceptor.GetInstance().IsInOfflineMode = true;
                reason = "NetworkNotAvailable";
            }
            else
            {
                WebView2RequestInterceptor.GetInstance().IsInOfflineMode = (WebView2RequestInterceptor.GetInstance().UntrustedNetwork = !(await CertValidatorHelper.Instance.GetCertPinResultAsync()));
                if (WebView2RequestInterceptor.GetInstance().UntrustedNetwork)
                {
                    reason = "CertPinFailed";
                }
            }
            // The metric goes out on a separate pool work item, so its delivery cannot delay the
            // navigation.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                DeliveryHelper.SendWithShell(AppLaunchMetricsCreator.CreateNavigationStartEvent(_url, WebView2RequestInterceptor.GetInstance().IsInOfflineMode, reason));
            });
            // _url is read at this moment, so a Url change made during the wait is the address
            // that loads.
            NavigateUrl(_url, timeOut: true);
            LogUtil.Logger.Info("WidgetPage Navigate end");
        });
    }

    /// <summary>
    /// Marshals onto the UI thread. targetUrl falls back to the route root when url is null. A
    /// supported URL navigates directly; any other URL goes to Shell.RedirectUrl first and loads
    /// here only if that returns false. Without a CoreWebView2 yet, setting Source navigates
    /// instead. Only the first navigation passes timeOut true, so fallbacks cannot rearm the timer.
    /// </summary>
    private void NavigateUrl(string url, bool timeOut)
    {
        VantageUiDispatcher.Run(delegate
        {
            if (_isResourceFreed)
            {
                LogUtil.Logger.Trace("widget webview is disposed. cancel NavigateUrl");
            }
            else
            {
                string targetUrl = url ?? ConfigAgent.TrayWindowRouteRoot;
                // Records when navigation was requested, for the startup timing info.
                VantageAPI.Instance.StartUpInfo.Wv2NaviTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                if (ConfigAgent.IsTrayWindowServerUrlSupport(url))
                {
                    if (webView.CoreWebView2 != null)
                    {
                        webView.CoreWebView2.Navigate(targetUrl);
                    }
                    else
                    {
                        webView.Source = new Uri(targetUrl);
                    }
                }
                else if (!VantageAPI.Instance.Shell.RedirectUrl(targetUrl))
                {
                    if (webView.CoreWebView2 != null)
                    {
                        webView.CoreWebView2.Navigate(targetUrl);
                    }
                    else
                    {
                        webView.Source = new Uri(targetUrl);
                    }
                }
                LogUtil.Logger.Info("WidgetPage NavigateUrl: " + targetUrl + ", NavigateUrl finished");
                if (timeOut)
                {
                    StartLoadingTimeOutTimer();
                }
            }
        }, null, DispatcherPriority.Normal);
    }

    /// <summary>
    /// Declared async void, so it catches every exception itself, and it sets the init event on
    /// failure too so Navigate is released. The InitializationCompleted handler is attached before
    /// EnsureCoreWebView2Async so it can wire navigation events.
    /// </summary>
    private async void InitWebView()
    {
        try
        {
            LogUtil.Logger.Info("WidgetPage start WebView2 init");
            webView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;
            // User data folder under the local application data directory, kept separate for this
            // widget.
            string webviewDataFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra\\baiying\\WidgetUDF\\");
            // Command-line switches for the browser process, including a user agent string taken
            // from the helper.
            string chromiumBrowserArgs = "--autoplay-policy=no-user-gesture-required --disable-features=msWebOOUI,msPdfOOUI,RendererCodeIntegrity --site-per-process --enable-features=msWebView2EnableDraggableRegions --enable-features=VaapiVideoDecoder --use-gl=egl --user-agent=\"" + WebView2DevToolsProtocolHelper.GetBaiyingUesrAgent2() + "\"";
            CoreWebView2EnvironmentOptions coreWebView2EnvironmentOptions = new CoreWebView2EnvironmentOptions(chromiumBrowserArgs);
            bool isWebViewExtensionEnabled = IsWebViewExtensionEnabled();
            // Extension support has to be set in the options before the environment is created,
            // because it cannot be changed later.
            if (isWebViewExtensionEnabled)
            {
                coreWebView2EnvironmentOptions.AreBrowserExtensionsEnabled = true;
            }
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, webviewDataFolder, coreWebView2EnvironmentOptions);

            await webView.EnsureCoreWebView2Async(environment);
            // Defines window.envName with a fixed literal value before any page script runs, in
            // every document.
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync($"window.envName = '{"todo"}';");
            await OverrideUserAgentDataAsync();
            if (isWebViewExtensionEnabled)
            {
                await AddWebviewExtension();
            }
            // Signaled only after the script injection and user agent override, so a waiting
            // Navigate cannot load a page before they take effect.
            _webViewInitializedEvent.Set();
            webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
            webView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
            webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webView.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
            webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            webView.CoreWebView2.PermissionRequested += WebView_PermissionRequested;
        }
        catch (Exception ex)
        {
            _webViewInitializedEvent.Set();
            LogUtil.Logger.Error("Exception while WidgetPage.InitWebView. ErrMsg: " + ex.Message);
        }
    }

    /// <summary>
    /// Turns the helper's answer into a bool. A null answer, including a missing helper, gives
    /// false. A value Convert.ToBoolean rejects, such as the string "yes", throws; that is logged
    /// and gives false, while "true" or a boxed true gives true.
    /// </summary>
    private bool IsWebViewExtensionEnabled()
    {
        object switchEnvHelperResult = ExecuteMethodInSwitchEnvHelper("IsWebViewExtensionEnabled", null);
        if (switchEnvHelperResult == null) 
            return false;
            
        try
        {
            return System.Convert.ToBoolean(switchEnvHelperResult);
        }
        catch (Exception ex)
        {
            LogUtil.Logger.Error($"IsWebViewExtensionEnabled error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Hands the WebView to the helper to install extensions, ignores the result and completes
    /// synchronously.
    /// </summary>
    private async Task AddWebviewExtension()
    {
        object[] parameters = new object[] { webView };
        ExecuteMethodInSwitchEnvHelper("AddTrayWindowWebviewExtension", parameters);
    }

    /// <summary>
    /// Sends a DevTools protocol command that overrides the user-agent metadata; on failure it only
    /// logs, so initialization goes on.
    /// </summary>
    private async Task OverrideUserAgentDataAsync()
    {
        try
        {
            await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(WebView2DevToolsProtocolHelper.SetUserAgentOverride, WebView2DevToolsProtocolHelper.GetUserAgentData());
        }
        catch (Exception ex)
        {
            LogUtil.Logger.Error("Exception while WidgetPage.OverrideUserAgentDataAsync. ErrMsg: " + ex.Message);
        }
    }

    /// <summary>
    /// Starts from Deny, so a URI that fails to parse leaves the request denied. A host equal to
    /// the RouteRoot host gets every permission kind. A host ending with a listed suffix gets
    /// geolocation only, so "maps.mall.example" may read location but its camera request is denied.
    /// </summary>
    private void WebView_PermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        try
        {
            e.State = CoreWebView2PermissionState.Deny;
            Uri uri = new Uri(e.Uri);
            Uri uri2 = new Uri(ConfigAgent.RouteRoot);
            if (uri.Host.Equals(uri2.Host, StringComparison.InvariantCultureIgnoreCase))
            {
                e.State = CoreWebView2PermissionState.Allow;
            }
            else if (_permissionRequestUrlList.Any((string x) => uri.Host.EndsWith(x, StringComparison.InvariantCultureIgnoreCase)) && e.PermissionKind == CoreWebView2PermissionKind.Geolocation)
            {
                e.State = CoreWebView2PermissionState.Allow;
            }
        }
        catch (Exception ex)
        {
            LogUtil.Logger.Warn(ex.Message);
        }
    }

    /// <summary>
    /// Receives every request, because initialization registered the "*" filter for all contexts
    /// and source kinds.
    /// </summary>
    private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        WebView2RequestInterceptor.GetInstance().OnWebResourceRequested((CoreWebView2)sender, args);
    }

    /// <summary>
    /// Marks the page loaded, swaps the progress indicator for the WebView, loads metrics state
    /// once, stops the timer and then notifies OnDomLoaded.
    /// </summary>
    private void CoreWebView2_DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
    {
        LogUtil.Logger.Info($"WidgetPage CoreWebView2_DOMContentLoaded. Uri: {webView.Source}");
        _isDomContentLoaded = true;
        ShowWebView();
        if (!MetricsDeliveryService.Instance.IsMetricsStateLoaded)
        {
            MetricsDeliveryService.Instance.LoadMetricsState();
        }
        StopLoadingTimeOutTimer();
        Action onDomLoaded = OnDomLoaded;
        if (onDomLoaded != null)
        {
            onDomLoaded();
        }
    }

    private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        LogUtil.Logger.Info("WidgetPage CoreWebView2_NavigationStarting. Uri: " + e.Uri);
        // An untrusted top-level navigation is cancelled before any state changes, so it neither
        // records a start time nor clears the DOM flag.
        if (!ConfigAgent.IsTrustedDomain(new Uri(e.Uri)))
        {
            e.Cancel = true;
            return;
        }
        VantageAPI.Instance.StartUpInfo.NavigationStartingTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        // Clearing the flag here lets the timeout tick detect a stall in this particular
        // navigation.
        _isDomContentLoaded = false;
    }

    /// <summary>
    /// Frame navigations follow two rules. HTTPS requests to one specific storage host with
    /// "exportfiles" in the path are cancelled. Non-HTTPS requests to a host other than the
    /// RouteRoot host are also cancelled. HTTPS to any other host, and plain HTTP to the route
    /// host, are allowed.
    /// </summary>
    private void CoreWebView2_FrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        Uri uri = new Uri(ConfigAgent.RouteRoot);
        Uri uri2 = new Uri(e.Uri);
        if (uri2.Scheme == Uri.UriSchemeHttps && uri2.Host == "solution.ks3-cn-beijing.ksyun.com" && uri2.AbsolutePath.Contains("exportfiles"))
        {
            e.Cancel = true;
        }
        else if (uri2.Scheme != Uri.UriSchemeHttps && uri.Host != uri2.Host)
        {
            e.Cancel = true;
        }
    }

    private void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        try
        {
            LogUtil.Logger.Info("WidgetPage CoreWebView2_NavigationCompleted.");
            if (!e.IsSuccess)
            {
                // If offline or untrusted is already set, the failure is ignored, so a failing
                // offline load cannot loop.
                if (WebView2RequestInterceptor.GetInstance().IsInOfflineMode || WebView2RequestInterceptor.GetInstance().UntrustedNetwork)
                {
                    return;
                }
                // Sets both flags at once and reloads the same address without the timer.
                WebView2RequestInterceptor.GetInstance().UntrustedNetwork = (WebView2RequestInterceptor.GetInstance().IsInOfflineMode = true);
                NavigateUrl(_url, timeOut: false);
            }
        }
        finally
        {
            // The timer stops on every completion, including the early return, so a failed load is
            // never also handled as a timeout.
            StopLoadingTimeOutTimer();
        }
    }

    private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        // On failure it only logs, so no navigation, request or script handlers get attached.
        if (!e.IsSuccess)
        {
            LogUtil.Logger.Error("WidgetPage webview initialization failed. ErrMsg: " + e.InitializationException?.Message);
            return;
        }
        LogUtil.Logger.Info("WidgetPage webview initialization completed.");
        try
        {
            webView.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
            webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            webView.CoreWebView2.FrameNavigationStarting += CoreWebView2_FrameNavigationStarting;
            webView.CoreWebView2.DOMContentLoaded += CoreWebView2_DOMContentLoaded;
            // "*" with every context and source kind sends each request through the interceptor,
            // which is what makes offline mode work.
            webView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            webView.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
            webView.CoreWebView2.WebResourceResponseReceived += CoreWebView2_WebResourceResponseReceived;
            webView.CoreWebView2.ContextMenuRequested += CoreWebView2_ContextMenuRequested;
            // Exposes these objects to page script as host objects under the given names.
            webView.CoreWebView2.AddHostObjectToScript("vantageAPI", VantageAPI.Instance);
            webView.CoreWebView2.AddHostObjectToScript("vantageRpcClient", new VantageRpcClientWrapper());
            webView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
            LoadScript();
            LoadByScript();
            LogUtil.Logger.Info("WidgetPage webview initialization completed, event handlers attached and scripts loaded.");
        }
        catch (Exception ex)
        {
            LogUtil.Logger.Error("Exception while WidgetPage.WebView_CoreWebView2InitializationCompleted. ErrMsg: " + ex.Message);
        }
    }

    private void CoreWebView2_WebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        // Runs only while online, so once offline mode is set the first failure is the only one
        // acted on.
        if (WebView2RequestInterceptor.GetInstance().IsInOfflineMode || WebView2RequestInterceptor.GetInstance().UntrustedNetwork)
        {
            return;
        }
        if (e.Response.StatusCode >= 400)
        {
            Tuple<string, string> appNameAndPathFromUrl = WebView2RequestInterceptor.GetInstance().GetAppNameAndPathFromUrl(e.Request.Uri);
            // Example: a 404 on a main-app path "main.1a2b.js" matches "main.*.js", so loading
            // stops and the same URL reloads in offline mode. A 404 on a path no pattern matches
            // is ignored.
            if (appNameAndPathFromUrl.Item1 == "main" && _criticalResources.Any((string x) => Regex.IsMatch(appNameAndPathFromUrl.Item2, x)))
            {
                StopNavigations();
                WebView2RequestInterceptor.GetInstance().UntrustedNetwork = (WebView2RequestInterceptor.GetInstance().IsInOfflineMode = true);
                NavigateUrl(_url, timeOut: false);
            }
        }
    }

    private void CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
        LogUtil.Logger.Error($"WidgetPage CoreWebView2_ProcessFailed. ProcessDescription: {e.ProcessDescription}, ExitCode: {e.ExitCode}, ProcessFailedKind: {e.ProcessFailedKind}, Reason: {e.Reason}");
        // Helper-process exits (GPU, plugin, broker, sandbox helper, utility) are only logged; any
        // other kind, such as a renderer exit, also stops navigation.
        if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.GpuProcessExited && e.ProcessFailedKind != CoreWebView2ProcessFailedKind.PpapiBrokerProcessExited && e.ProcessFailedKind != CoreWebView2ProcessFailedKind.PpapiPluginProcessExited && e.ProcessFailedKind != CoreWebView2ProcessFailedKind.SandboxHelperProcessExited && e.ProcessFailedKind != CoreWebView2ProcessFailedKind.UtilityProcessExited)
        {
            StopNavigations();
        }
    }

    private void StopNavigations()
    {
        try
        {
            webView.Stop();
        }
        catch (Exception ex)
        {
            LogUtil.Logger.Error("Exception while WidgetPage.StopNavigations. ErrMsg: " + ex.Message);
        }
    }

    /// <summary>
    /// Static, so all instances share it and it holds the text of the last main.js read; it stays
    /// null while the file is missing.
    /// </summary>
    public static string MainJsScriptContent { get; set; }

    private void LoadScript()
    {
        // main.js is registered to run on every new document; the returned task is not awaited.
        string scriptPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "script", "main.js");
        if (System.IO.File.Exists(scriptPath))
        {
            string scriptContent = System.IO.File.ReadAllText(scriptPath);
            MainJsScriptContent = scriptContent;
            if (!string.IsNullOrEmpty(scriptContent))
            {
                webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(scriptContent);
            }
        }
    }

    private void LoadByScript()
    {
        // Same registration as LoadScript for insert.js, except the content is not kept.
        string scriptPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "BaiyingScript", "insert.js");
        if (System.IO.File.Exists(scriptPath))
        {
            string scriptContent = System.IO.File.ReadAllText(scriptPath);
            if (!string.IsNullOrEmpty(scriptContent))
            {
                webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(scriptContent);
            }
        }
    }

    private void ShowWebView()
    {
        // The progress indicator stays until the first DOMContentLoaded.
        progressControl.Visibility = Visibility.Collapsed;
        webView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Replaces the default context menu. With a non-blank selection and a "copy" item, it shows a
    /// WPF menu holding only that item; the "&amp;" is removed from the label. Choosing the item
    /// sets SelectedCommandId. The deferral completes when the menu closes, so WebView2 waits for
    /// the choice. Without a selection, no menu appears.
    /// </summary>
    private void CoreWebView2_ContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs args)
    {
        CoreWebView2Deferral deferral = args.GetDeferral();
        args.Handled = true;
        if (args.ContextMenuTarget.HasSelection && !string.IsNullOrWhiteSpace(args.ContextMenuTarget.SelectionText))
        {
            CoreWebView2ContextMenuItem coreWebView2ContextMenuItem = args.MenuItems.FirstOrDefault((CoreWebView2ContextMenuItem x) => x.Name.Equals("copy", StringComparison.InvariantCultureIgnoreCase));
            if (coreWebView2ContextMenuItem != null)
            {
                ContextMenu contextMenu = new ContextMenu();
                MenuItem menuItem = new MenuItem();
                menuItem.Header = coreWebView2ContextMenuItem.Label.Replace("&", string.Empty);
                menuItem.IsEnabled = coreWebView2ContextMenuItem.IsEnabled;
                MenuItem menuItem2 = menuItem;
                menuItem2.Click += delegate
                {
                    args.SelectedCommandId = coreWebView2ContextMenuItem.CommandId;
                };
                contextMenu.Items.Add(menuItem2);
                contextMenu.Closed += delegate
                {
                    deferral.Complete();
                };
                if (contextMenu.Items.Count > 0)
                {
                    contextMenu.IsOpen = true;
                }
            }
        }
        else
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// Five-second timer whose Tick stops itself, so it fires at most once per start.
    /// </summary>
    private void InitializeLoadingTimeOutTimer()
    {
        _loadingTimeoutTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5.0)
        };
        _loadingTimeoutTimer.Tick += delegate
        {
            StopLoadingTimeOutTimer();
            // Acts only if the page has not reached DOMContentLoaded and is still online. It then
            // sets both flags, reports a "NavigateTimeOut" metric and reloads without rearming the
            // timer.
            if (!_isDomContentLoaded && !WebView2RequestInterceptor.GetInstance().IsInOfflineMode)
            {
                WebView2RequestInterceptor.GetInstance().UntrustedNetwork = (WebView2RequestInterceptor.GetInstance().IsInOfflineMode = true);
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    DeliveryHelper.SendWithShell(AppLaunchMetricsCreator.CreateNavigationStartEvent(_url, WebView2RequestInterceptor.GetInstance().IsInOfflineMode, "NavigateTimeOut"));
                });
                NavigateUrl(_url, timeOut: false);
            }
        };
    }

    private void StartLoadingTimeOutTimer()
    {
        // The guard means a second start while the timer runs keeps the earlier countdown and does
        // not begin a new one.
        if (!_loadingTimeoutTimer.IsEnabled)
        {
            _loadingTimeoutTimer.Start();
        }
    }

    private void StopLoadingTimeOutTimer()
    {
        // Safe to call repeatedly: the DOM, completion, unload and disposal paths all call it, and
        // every call after the first does nothing.
        if (_loadingTimeoutTimer.IsEnabled)
        {
            _loadingTimeoutTimer.Stop();
        }
    }
}
