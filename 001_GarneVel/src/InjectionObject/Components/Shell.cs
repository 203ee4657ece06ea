/*
 * Serves as the main COM object through which the web page drives the hosting window and queries
 * host state. Window actions (refresh, new-window control, exit, user agent, script execution) are
 * queued on the UI dispatcher and reach the host through the internal Action delegates or the
 * SetUserAgentRequest event. Those delegates must be assigned by the host before the calls have
 * any effect. Redirect decisions flow the other way: script registers callbacks, and RedirectUrl
 * and ByRedirectUrl invoke them. The remaining members expose feature flags, theme, power, login
 * and screen-timeout state.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Config;
using GarneVel.Dependency;
using GarneVel.Features.Storage;
using GarneVel.InjectionObject.Components.Shared;
using GarneVel.PowerManagement;
using GarneVel.Utilities;
using GarneVel.Utilities.COM;
using GarneVel.Utilities.CustomizedParameterHandlers;
using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil.SerializeUtil;

namespace GarneVel.InjectionObject.Components
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class Shell : EventListener
    {
        /// <summary>
        /// Script callback stored by SetRedirectUrlHandler; until it is set, RedirectUrl returns
        /// false.
        /// </summary>
        private object _redirectUrlHandler;

        private object _byredirectUrlHandler;

        /// <summary>
        /// Lazily filled cache for RootFolder.
        /// </summary>
        private string _rootFolder;

        /// <summary>
        /// These hooks are assigned internally by the host. The public methods invoke them on the
        /// UI dispatcher with ?.Invoke, so a call made while a hook is unassigned is silently
        /// dropped.
        /// </summary>
        internal System.Action<string> RefreshRequest { get; set; }

        internal System.Action<string> RefreshNewWindowRequest { get; set; }

        internal System.Action<string> ActiveNewWindow { get; set; }

        internal System.Action<string> CloseNewWindow { get; set; }
        
        internal System.Action<string> CloseApp { get; set; }

        internal System.Action<string> RunJS { get; set; }

        public string PackageFamilyName
        {
            get { return "ElbeVo"; }
        }

        /// <summary>
        /// Raised on the UI dispatcher by SetUserAgent with the raw string from script.
        /// </summary>
        internal event EventHandler<string> SetUserAgentRequest;

        public string RegionCodeTwoLetter
        {
            get { return DeviceInformation.Device.Os.CurrentGeo; }
        }

        /// <summary>
        /// Built once per Shell from the entry assembly version; all parts stay 0 when there is no
        /// entry assembly.
        /// </summary>
        public InjectVersion ShellVersion { get; } = new InjectVersion();

        public string DeviceFamilyVersion { get; } = Windows.System.Profile.AnalyticsInfo.VersionInfo.DeviceFamilyVersion;

        public int CpuArchitecture { get; } = ArchitectureDetector.CpuArchitecture;

        /// <summary>
        /// Is network in offline mode
        /// </summary>
        public bool IsInOfflineMode => WebView2RequestInterceptor.GetInstance().IsInOfflineMode;

        /// <summary>
        /// Gets root folder for config entries.
        /// </summary>
        /// <value>
        /// The root folder for config entries.
        /// </value>
        internal string RootFolder
        {
            get
            {
                // The cache is refilled whenever it is empty. With no current app the name part is
                // "", and Path.Combine then yields ConfigurationRoot alone.
                if (string.IsNullOrEmpty(this._rootFolder))
                {
                    this._rootFolder = Path.Combine(VantageConfigUtil.ConfigurationRoot, AppIdentify.GetCurrentVantageApp()?.AppName ?? "");
                }

                return this._rootFolder;
            }
        }

        /// <summary>
        /// 服务控制ServiceWorker更新，当ServiceWorker更新成功之后调用该API(在服务控制页面调用)
        /// </summary>
        /// <param name="isReady"></param>
        public void NotifyServiceWorkerReady(bool isReady)
        {
            // Persists the flag under the Notification section with the key IsServiceWorkerReady.
            SettingsAgent.SetValue("Notification", "IsServiceWorkerReady", isReady);
        }

        public bool RefreshVantage(string refreshMode)
        {
            // The refresh is only queued, so the true returned below does not reflect whether the
            // refresh ran or succeeded.
            VantageUiDispatcher.RunAsync(() =>
            {
                LogUtil.Logger.Info("Refresh vantage " + refreshMode + ".");
                this.RefreshRequest?.Invoke(refreshMode);
            }, DispatcherPriority.Normal);
            return true;
        }

        /// <summary>
        /// 刷新Vantage
        /// </summary>
        public void Refresh()
        {
            VantageUiDispatcher.RunAsync(() =>
            {
                // A null mode is passed here, unlike RefreshVantage, which forwards the caller's
                // mode string.
                this.RefreshRequest?.Invoke(null);
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// 刷新New Window
        /// </summary>
        public void RefreshNewWindow(string url)
        {
            VantageUiDispatcher.RunAsync(() =>
            {
                this.RefreshNewWindowRequest?.Invoke(url);
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// 激活新弹窗（CVE/聊天）
        /// </summary>
        public void ActiveNewPopWindow(string winName)
        {
            VantageUiDispatcher.RunAsync(() =>
            {
                this.ActiveNewWindow?.Invoke(winName);
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// 关闭新弹窗（CVE/聊天）
        /// </summary>
        public void CloseNewPopWindow()
        {
            VantageUiDispatcher.RunAsync(() =>
            {
                this.CloseNewWindow?.Invoke(null);
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// 关闭Vantage
        /// </summary>
        public void ExitProgram()
        {
            LogUtil.Logger.Info("Enter ExitProgram()");
            // The entry log is written on the calling thread, and the second log line appears only
            // when the dispatcher actually runs the close.
            VantageUiDispatcher.RunAsync(() =>
            {
                LogUtil.Logger.Info("Start to execute CloseApp?.Invoke()");
                this.CloseApp?.Invoke(null);
            }, DispatcherPriority.Normal);
        }

        public void RunJsInWebView(string script)
        {
            VantageUiDispatcher.RunAsync(() =>
            {
                RunJS(script);
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// 注册页面Tab处理的redirect模块的autoRedirectHandler
        /// </summary>
        /// <param name="callback"></param>
        public void SetRedirectUrlHandler(object callback)
        {
            // Replaces any earlier callback; passing null turns native redirect handling off
            // again.
            _redirectUrlHandler = callback;
        }

        /// <summary>
        /// 注册页面Tab处理的redirect模块的manualRedirectHandler
        /// </summary>
        /// <param name="callback"></param>
        public void SetByRedirectUrlHandler(object callback)
        {
            _byredirectUrlHandler = callback;
        }

        public void SetUserAgent(string data)
        {
            VantageUiDispatcher.RunAsync(() =>
            {
                SetUserAgentRequest?.Invoke(this, data);
            }, DispatcherPriority.Normal);
        }

        public bool GetClientMinStatus()
        {
            try
            {
                // While the launch-start flag is set, the client counts as minimized regardless of
                // the window state.
                if (MainWindow._isLaunchStart == true)
                {
                    return true;
                }

                // If there is no main window, the comparison is false and the method falls through
                // to false.
                if (System.Windows.Application.Current.MainWindow?.WindowState == System.Windows.WindowState.Minimized)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Get client status error " + ex.Message);
                return false;
            }
        }

        public bool PreventKillingWebView(string key, bool isPrevent)
        {
            LogUtil.Logger.Info($"PreventKillingWebView(), key:{key}, isPrevent: {isPrevent}");
            if (isPrevent)
            {
                // TryAdd fails when the key is already listed. For example, calling twice with "a"
                // and true returns true and then false, while "a" stays protected.
                var bAdded = PreventKillWebViewWhiteList.TryAdd(key, key);
                LogUtil.Logger.Info($"PreventKillingWebView(), key:{key}, isPrevent: {isPrevent}, result: {bAdded}");
                return bAdded;
            }
            else
            {
                // Removal reports true even when the key was never listed.
                PreventKillWebViewWhiteList.TryRemove(key, out var whiteKey);
                return true;
            }
        }

        /// <summary>
        /// 从JS收到Redirect的UDS字段处理
        /// </summary>
        /// <param name="url"></param>
        /// <returns>是否交由Native做Redirect</returns>
        public bool RedirectUrl(string url)
        {
            try
            {
                if (this._redirectUrlHandler == null)
                {
                    return false;
                }

                // Only a callback result of 0 hands the redirect to native code; any other value,
                // or an exception, yields false.
                var result = COMHelper.InvokeJsCallBack(this._redirectUrlHandler, url);
                return result == 0;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while RedirectUrl(" + url + "). ErrMsg: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// 从JS收到RedirectByUser的UDS字段处理
        /// </summary>
        /// <param name="url"></param>
        /// <returns>是否交由Native做Redirect</returns>
        public bool ByRedirectUrl(string url)
        {
            try
            {
                if (this._byredirectUrlHandler == null)
                {
                    return false;
                }

                // Same contract as RedirectUrl, but it uses the callback registered by
                // SetByRedirectUrlHandler.
                var result = COMHelper.InvokeJsCallBack(this._byredirectUrlHandler, url);
                return result == 0;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while RedirectUrl(" + url + "). ErrMsg: " + e.Message);
                return false;
            }
        }


        /// <summary>
        /// Fires the not-silent upgrade event with the given data.
        /// </summary>
        public void notSilenceUpgradeDataToCommon(string data)
        {
            LogUtil.Logger.Info("notSilenceUpgradeDataToCommon upgrade to common " + data);
            // The string from script is passed through as the event arguments without parsing.
            EventHelper.FireCustomEvent(new Event() { Name = "UPGRADE_NOT_SILENCE", EventArgs = data });
        }

        public void UserInfoChanged(string id, int userType, bool isManager)
        {
            LogUtil.Logger.Info("Calling UserInfoChanged()");
            try
            {
                // Errors are logged and swallowed, so the script caller never sees a failure.
                BaiyingLoginManager.GetInstance().UpdateUserInfo(id, userType, isManager);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("UserInfoChanged() failed, error: " + e.Message);
            }
        }

        /// <summary>
        /// 用户偏好主题
        /// </summary>
        public ElbeVo.Interfaces.Models.ThemeMode UserPreferTheme
        {
            get => ThemeManager.Instance.ThemeMode;
            set
            {
                // The manager is updated first, so the getter reflects the new value immediately;
                // the sync event below follows asynchronously.
                ThemeManager.Instance.ThemeMode = value;
                SyncThemePreference(value);
            }
        }

        public bool HideDevicePage
        {
            get
            {
                return IsHideSmartSettings();
            }
        }
        public bool ShowSmartDiagnostic
        {
            get
            {
                return IsShowSmartDiagnostic();
            }
        }

        private bool IsShowSmartDiagnostic()
        {
            // Both conditions are required: the flag must parse as true (bool.TryParse ignores
            // case, so "True" works and "yes" does not), and the BIOS year must be 2023 or later.
            var hypothesisValue = HypothesisHelper.GetHypothesisValue("ITDM_ShowSmartDiagnostic");
            if (string.IsNullOrEmpty(hypothesisValue))
            {
                LogUtil.Logger.Info("Hypothesis ShowSmartDiagnostic is null");
                return false;
            }

            bool.TryParse(hypothesisValue, out var hypothesisBoolValue);
            LogUtil.Logger.Info($"Hypothesis ShowSmartDiagnostic is {hypothesisBoolValue}.");

            return hypothesisBoolValue && IsBiosDateValid(2023);
        }

        private bool IsBiosDateValid(int targetYear)
        {
            var isValid = false;
            try
            {
                var dateStr = DeviceInformation.Device.Smbios.BiosDate;
                if (dateStr != null)
                {
                    LogUtil.Logger.Info("BIOS date : " + dateStr);

                    // Parsed with the invariant culture; for example, "06/15/2022" gives year
                    // 2022, which is below 2023, so the result is false. Unparsable text throws,
                    // is caught below, and leaves false.
                    var date = DateTime.Parse(dateStr, CultureInfo.InvariantCulture);
                    if (date.Year < targetYear)
                    {
                        LogUtil.Logger.Info($"BIOS date is older than {targetYear}");
                        isValid = false;
                    }
                    else
                    {
                        LogUtil.Logger.Info($"BIOS date is {targetYear} or newer");
                        isValid = true;
                    }
                }
                else
                {
                    LogUtil.Logger.Info("Get BIOS info failed.");
                    isValid = false;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Get BIOS date failed: " + e.Message + ".");
            }

            return isValid;
        }

        private bool IsHideSmartSettings()
        {
            var hypothesisValue = HypothesisHelper.GetHypothesisValue("HideSmartSettings");
            if (string.IsNullOrEmpty(hypothesisValue))
            {
                LogUtil.Logger.Info("Hypothesis HideSmartSettings is null");
                return false;
            }
            // A value that fails to parse counts as false rather than throwing.
            var isHideSmartSettings = bool.TryParse(hypothesisValue, out var hypothesisValueBool) && hypothesisValueBool;
            LogUtil.Logger.Info($"Hypothesis HideSmartSettings is {isHideSmartSettings}.");

            return isHideSmartSettings;
        }

        /// <summary>
        ///  只需要获取HypothesisValue，无需初始化整个Hypothesis
        /// </summary>
        public string GetHypothesisValue(string key)
        {
            // Reads a single key directly from HypothesisHelper; an empty or null result is
            // returned to script unchanged.
            return HypothesisHelper.GetHypothesisValue(key);
        }

        public string GetScreenOffTime()
        {
            LogUtil.Logger.Info("GetScreenOffTime called.");
            try
            {
                // true requests the AC timeout and false the DC timeout, both logged as seconds.
                var acTimeout = ScreenOffTimeHelper.GetScreenTimeout(true);
                var dcTimeout = ScreenOffTimeHelper.GetScreenTimeout(false);
                LogUtil.Logger.Info($"AC screen timeout: {acTimeout} seconds, DC screen timeout: {dcTimeout} seconds.");

                // Success serializes the triple (0, AC, DC), while failure serializes a single -1
                // result, so script can tell the two apart by shape.
                return SerializeUtil.ToJson(new CustomizedParameterPairs<int, int, int>(0, acTimeout, dcTimeout));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"GetScreenOffTime failed: {e.Message}.");
                return SerializeUtil.ToJson(new GetCustomValueResult<int>(-1));
            }
        }

        /// <summary>
        /// Holds whatever is assigned and is not tied to UserPreferTheme or ThemeManager.
        /// </summary>
        public bool IsDark
        {
            get;
            set;
        }

        public bool IsPowerSavingMode => PowerManager.Instance.IsPowerSavingMode;

        /// <summary>
        /// Sync the preferred theme with Main App
        /// </summary>
        /// <param name="themeMode">Preferred theme</param>
        private void SyncThemePreference(ElbeVo.Interfaces.Models.ThemeMode themeMode)
        {
            // Run on a pooled thread so that the UserPreferTheme setter returns without waiting
            // for the dispatch; any failure is only logged.
            Task.Run(() =>
            {
                try
                {
                    // The payload is an anonymous object with a single themeMode property,
                    // serialized to JSON.
                    DispatchEvent(nameof(SyncThemePreference), SerializeUtil.ToJson(new { themeMode }), false);
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error("Failed to dispatch SyncThemePreference event, error: " + e.Message);
                }
            });
        }

        /// <summary>
        /// Keys come from PreventKillingWebView, each stored with the key itself as its value.
        /// </summary>
        public ConcurrentDictionary<string, string> PreventKillWebViewWhiteList { get; } = new ConcurrentDictionary<string, string>();

        public bool IsUserLoggedIn
        {
            get => BaiyingLoginManager.GetInstance().IsLoggedIn;
        }
    }
}
