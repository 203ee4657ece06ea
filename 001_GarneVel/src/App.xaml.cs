/*
 * Starts and stops the WPF application and keeps a few per-user flags in the registry. On startup
 * it runs a plugin hook, builds the home page only when the WebView2 runtime check passes, and
 * initializes theming. It then sends launch metrics and user insights on a thread-pool thread,
 * classifying the launch by the joined command-line arguments. The first-activation flag is read
 * before the launch event is built and written only afterwards, so the launch that finds no flag
 * is the one reported as first. Exit and unhandled-exception handlers, attached in the
 * constructor, set a shutdown flag and log failures.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities;
using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Windows.Controls;
using System.Linq;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using Features.Metrics.Helper;

namespace GarneVel
{
    public partial class App : System.Windows.Application
    {
        public App()
        {
            // Both handlers are attached in the constructor, before OnStartup runs, so an exit or
            // crash during startup still reaches them.
            this.Exit += OnApplicationExit;
            System.AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        public static bool IsShuttingDown { get; private set; }

        public static WebView2 WebView2 { get; set; } = null;

        public static Views.HomePage HomePage { get; set; }
        public static Views.TrayWindow TrayWindow { get; set; }
        public static bool ForceReCreateWebView { get; set; }
        public static string NoRemindMinimizationProtocol => "byo:no-notify-minimization";

        /// <summary>
        /// Expression-bodied, so each access builds a new tuple. Item1 is the key path under the
        /// current-user hive and Item2 is the value name; FirstActivationTag uses the same key.
        /// </summary>
        private static Tuple<string, string> NoRemindTag =>
            new Tuple<string, string>("HKEY_CURRENT_USER\\Software\\Evritra\\Baiying", "no-notify-minimization");

        private static Tuple<string, string> FirstActivationTag =>
            new Tuple<string, string>("HKEY_CURRENT_USER\\Software\\Evritra\\Baiying", "activated");

        public static string SmartSettingsStatus { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            LogUtil.Logger.Info($"[Startup] App.OnStartup started: {DateTime.Now:O}");
            base.OnStartup(e);

            BaiyingPlugin.Instance.AppPlugin?.OnStartup(this, e);

            // When the runtime check fails, HomePage stays null, so code that reads it must allow
            // for that.
            if (Utilities.WebView2RuntimeDetector.CheckWebView2Runtime())
            {
                HomePage = new Views.HomePage();
            }

            Utilities.ThemeManager.Instance.Initialize();
            // Everything in this lambda runs on a thread-pool thread. OnStartup returns without
            // waiting for it, and the heartbeat below starts before this work finishes.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Features.Metrics.Services.MetricsDeliveryService.Instance.Init();
                Config.BaiyingLoginManager.GetInstance().saveEnvToAddin();
                // Arguments are joined with spaces, so only a single exact argument matches.
                // ["StartUp"] is a self start, matched case-sensitively. ["start_to_tray"] still
                // matches the case-insensitive tray check. No arguments (an empty string),
                // "startup" or ["StartUp","x"] all fall to StartFromOtherEntry.
                var argString = string.Join(" ", e.Args);
                // Read before SetActivated, so this launch's event still carries the
                // first-activation value.
                bool isFirstActivation = GetIsFirstActivation();
                if (argString == "StartUp")
                {
                    var metricEvent = Features.Metrics.MetricEventCreator.AppLaunchMetricsCreator.CreateAppLaunchEvent(Features.Metrics.MetricEventCreator.AppLaunchType.SelfStart, isFirstActivation);
                    metricEvent.SendWithShell();
                    DeliveryHelper.SendLaunchUserInsight(Features.Metrics.MetricEventCreator.AppLaunchType.SelfStart);
                }
                else if (string.Equals(argString, "Start_to_tray", StringComparison.InvariantCultureIgnoreCase))
                {
                    var metricEvent = Features.Metrics.MetricEventCreator.AppLaunchMetricsCreator.CreateAppLaunchEvent(Features.Metrics.MetricEventCreator.AppLaunchType.StartToTray, isFirstActivation);
                    metricEvent.SendWithShell();
                    DeliveryHelper.SendLaunchUserInsight(Features.Metrics.MetricEventCreator.AppLaunchType.StartToTray);
                }
                else
                {
                    var metricEvent = Features.Metrics.MetricEventCreator.AppLaunchMetricsCreator.CreateAppLaunchEvent(Features.Metrics.MetricEventCreator.AppLaunchType.StartFromOtherEntry, isFirstActivation);
                    metricEvent.SendWithShell();
                    DeliveryHelper.SendLaunchUserInsight(Features.Metrics.MetricEventCreator.AppLaunchType.StartFromOtherEntry);
                }
                DeliveryHelper.SendExistUserInsight();
                // Written only after the launch and exist insights have been started. If the write
                // fails, the next launch reports as first again.
                if (isFirstActivation)
                {
                    SetActivated();
                }
            });

            Features.Metrics.SmartSettingHeartBeatMetrics.Run(43200000);
        }

        private void OnApplicationExit(object sender, ExitEventArgs e)
        {
            try
            {
                // Set before the monitor is stopped, so the flag is true even when StopMonitor
                // throws.
                IsShuttingDown = true;
                InjectionObject.VantageAPI.Instance.AudioClient.StopMonitor();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Because the method is async void, the caller gets control back at the first await and
        /// cannot observe completion.
        /// </summary>
        public async void Activate(VantageActivationArgs args)
        {
            await Utilities.StartupHelper.HandleOnActivated(args);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            // Only Exception objects are logged; any other thrown object is ignored here.
            if (ex != null)
            {
                LogUtil.Logger.Error($"CurrentDomain_UnhandledException: " +
                    $"ErrMsg: {ex.Message}, ExceptionType:{ex.GetType().FullName}, " +
                    $"InnerErrMsg: {ex.InnerException?.Message}, InnerExceptionType: {ex.InnerException?.GetType()?.FullName}");
            }
        }

        public static bool HasUserDisbaledNotifyMinimization()
        {
            try
            {
                // Only the exact string "1" counts as disabled; a missing value or a read error
                // yields false.
                return new Evritra.VantageService.Utilities.RegistryUtil.RegistryHelper().QueryValue(NoRemindTag.Item1, NoRemindTag.Item2, true) == "1";
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
            return false;
        }

        private bool GetIsFirstActivation()
        {
            try
            {
                // A missing value (null) means the app was never activated. A read error also
                // returns true, so such a failure counts as a first activation.
                return new Evritra.VantageService.Utilities.RegistryUtil.RegistryHelper().QueryValue(FirstActivationTag.Item1, FirstActivationTag.Item2, true) == null;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
            return true;
        }

        private void SetActivated()
        {
            try
            {
                new Evritra.VantageService.Utilities.RegistryUtil.RegistryHelper().WriteValue(FirstActivationTag.Item1, FirstActivationTag.Item2, "1", true, Evritra.VantageService.Utilities.RegistryUtil.RegistryValueType.String);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }

        public static void SetUserDisbaledNotifyMinimization()
        {
            try
            {
                var registryHelper = new Evritra.VantageService.Utilities.RegistryUtil.RegistryHelper();
                // Writes only when the flag is not already "1". Because a failed read reports
                // false, a read error leads to a write attempt.
                if (!HasUserDisbaledNotifyMinimization())
                {
                    registryHelper.WriteValue(NoRemindTag.Item1, NoRemindTag.Item2, "1", true, Evritra.VantageService.Utilities.RegistryUtil.RegistryValueType.String);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }

        public static object LockKillWebView = new object();
    }
}
