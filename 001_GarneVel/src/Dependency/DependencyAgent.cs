/*
 * Checks whether the service, the WebView2 runtime and the root certificate are ready at startup,
 * and otherwise drives installation through a separate DeployAssistant process. HandleLaunchAsync
 * checks readiness with IsDependencyReady and either opens the requested URL or starts
 * DeployAssistant, asks it for a deployment type, shows a page and, where needed, asks for
 * consent. It then blocks on a long-running RPC that streams progress through
 * OnVantageServiceInstallationProcess. Readiness is checked again afterwards to pick the success
 * or failure page. Static state holds the cached URL, the last step and percentage, and the last
 * exception details for the UI and metrics to read.
 */
using Features.Metrics.Helper;
using GarneVel.RpcCommon;
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GarneVel.Features.Metrics.MetricEventCreator;
using GarneVel.Protocol;
using GarneVel.Utilities;
using GarneVel.Features.Storage;
using GarneVel.Config;
using GarneVel.InjectionObject;
using Windows.Data.Json;
using SettingsAgent = GarneVel.Features.Storage.SettingsAgent;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using System.Diagnostics.Metrics;
using GarneVel.Features.Metrics.Services;
using System.Windows.Threading;

namespace GarneVel.Dependency
{
    public sealed class DependencyAgent
    {
        /// <summary>
        /// RPC endpoint name used for every DeployAssistant request in this class, each through a
        /// new RpcClient.
        /// </summary>
        private const string DpRpcEndpoint = "DeployAssistant.E6575F1D-9E67-49D3-9B7A-2ED4F16B4B20";
        /// <summary>
        /// Used only by IsDependencyReady, to ask whether the installed service meets the packaged
        /// version.
        /// </summary>
        private static readonly IDependencyRpcAgent DependencyRpcAgent = new DependencyRpcAgent();
        private static readonly IAppVersionDetector AppxVersionDetector = new AppxSvcVersionDetector();

        /// <summary>
        /// Nothing in this class sets this event, so each Wait(300) on it is a plain 300 ms pause
        /// between polling attempts.
        /// </summary>
        private static readonly ManualResetEventSlim Sleeper = new ManualResetEventSlim(false);

        //A semaphore to prevent calling DependencyAgent in parallel
        private static readonly SemaphoreSlim LaunchSemaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Awaited with the current DependencyStatus before a manual install; a false result counts
        /// as the user declining, which closes DeployAssistant and reports a failure. When null,
        /// installation goes ahead without asking.
        /// </summary>
        public static AllowInstallingDependencyDelegate AllowInstallingDependency { get; set; }

        /// <summary>
        /// Receives either a page URL or one of the Constants page names; every call in this class
        /// goes through VantageUiDispatcher.
        /// </summary>
        public static NavigatePageDelegate NavigatePage { get; set; }

        /// <summary>
        /// Set by HandleLaunchAsync when dependencies are missing, so that a later successful
        /// install can navigate back to the originally requested URL.
        /// </summary>
        public static string CacheUrl { get; private set; }
        /// <summary>
        /// Updated from the StepName in each progress message and by ReportFailure, so it holds the
        /// last step reached, whether progress or failure.
        /// </summary>
        public static string LastStepName { get; private set; }
        /// <summary>
        /// Only raised by progress messages (never lowered) and set to 100 on a reported success,
        /// so the progress shown never goes backwards.
        /// </summary>
        public static int LastPercentage { get; private set; }
        /// <summary>
        /// The three LastException fields are cleared on success and filled from DeployAssistant's
        /// failure payload or from a local exception; ReportFailure can overwrite the message.
        /// </summary>
        public static string LastExceptionType { get; private set; }
        public static string LastExceptionStack { get; private set; }
        public static string LastExceptionMessage { get; private set; }

        //Used to force refresh webview
        public static bool ForceRefresh { get; set; } = false;

        internal static Version InstalledSvcVer { get; private set; } = null;

        /// <summary>
        /// Becomes an empty Version (0.0) when the package version cannot be read or parsed.
        /// </summary>
        internal static Version AppxSvcVer { get; private set; } = null;


        public static async Task<DependencyStatus> IsDependencyReady()
        {
            var bIsVantageSvcReady = false;
            try
            {
                AppxSvcVer = await GetAppxSvcVersion();
                // Sends the packaged version as text, for example "0.0" when detection failed. A
                // null payload (unparsable reply) makes the version lookup below fail and isReady
                // read as false.
                var payload = GetPayLoadObj(DependencyRpcAgent.GetIsDependencyReadyStatus(AppxSvcVer.ToString()));

                InstalledSvcVer = GetVantageSvcVersionFromJsonObject(payload);
                var bIsReady = GetJsonObjectBooleanValue(payload, "isReady");
                if (bIsReady && InstalledSvcVer is not null && InstalledSvcVer >= new Version("3.13.43.0"))
                {
                    bIsVantageSvcReady = true;
                }
                else
                {
                    bIsVantageSvcReady = false;
                }

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while IsDependencyReady. ErrMsg: " + ex.Message);
            }

            var status = new DependencyStatus()
            {
                IsVantageSvcReady = bIsVantageSvcReady,
                IsWebView2RuntimeReady = WebView2RuntimeDetector.CheckWebView2Runtime(),
                IsRootCertReady = await RootCertDetector.Instance.GetRootCertCheckResultAsync(),
            };
            return status;
        }

        internal static async Task<bool> HandleLaunchAsync(string url)
        {
            try
            {
                VantageAPI.Instance.StartUpInfo.StartCheckDependencyTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                LogUtil.Logger.Info($"[Startup] Dependency check started: {DateTime.Now:O}");

                // Records start and end times around the check, so startup timing includes the
                // service, WebView2 and certificate probes.
                var status = await IsDependencyReady();

                LogUtil.Logger.Info($"[Startup] Dependency check finished: {DateTime.Now:O}, Result: RootCert={status.IsRootCertReady}, VantageSvc={status.IsVantageSvcReady}, WebView2={status.IsWebView2RuntimeReady}");
                // Only when all three checks pass does the app go straight to the requested URL.
                // The splash screen is kept until then, and is closed on every other path before
                // any install page appears.
                if (status.IsRootCertReady
                    && status.IsVantageSvcReady
                    && status.IsWebView2RuntimeReady)
                {
                    VantageAPI.Instance.StartUpInfo.EndCheckDependencyTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    VantageUiDispatcher.Run(() =>
                    {
                        NavigatePage?.Invoke(url);
                    });
                    return true;
                }

                VantageUiDispatcher.Run(() =>
                {
                    (Application.Current.MainWindow as MainWindow).CloseSplashScreen();
                });

                // Cached before installing so that TriggerDeploymentAndWaitResult can return to
                // this URL once the dependencies are in place.
                CacheUrl = url;
                // Service and WebView2 installation is attempted only once the root certificate is
                // present; without it the user is sent to the certificate page and nothing is
                // installed.
                if (status.IsRootCertReady)
                {
                    await InstallDependencies(status);
                }
                else
                {
                    VantageUiDispatcher.Run(() =>
                    {
                        NavigatePage?.Invoke(Constants.InstallRootCertPage);
                    });
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while HandleLaunchAsync, url: " + url + ". ErrMsg: " + ex.Message);
            }
            finally
            {
                // Releasing here, in finally, frees the slot on success, on failure and on
                // exceptions alike.
                LaunchSemaphore.Release();
            }
            // Every path, including a caught exception, ends by returning true.
            return true;
        }

        internal static async Task<Version> GetAppxSvcVersion()
        {
            // When the detector's text does not parse, appVer is null after TryParse, so the
            // fallback below returns an empty Version instead of null.
            if (!Version.TryParse(await AppxVersionDetector.GetAppVersion(), out var appVer))
            {
                LogUtil.Logger.Error("Failed to GetAppxSvcVersion.");
            }
            return appVer ?? new Version();
        }

        internal static void NotifyDependenciesDownloadClicked()
        {
            DeliveryHelper.SendWithShell(VantageShellMetricsCreator.CreateDependencyDownLoadFeatureClickMetric());
        }

        /// <summary>
        /// Blocks the calling thread for the whole RPC, which keeps receiving progress messages
        /// through OnVantageServiceInstallationProcess until the final reply arrives. The reply is
        /// an envelope whose "payload" string holds a second JSON object with Succeed and, on
        /// failure, LastException. An invalid envelope or payload returns false without touching
        /// the LastException fields.
        /// </summary>
        internal static bool WaitDeployAssistantResult(bool forceManualInstall = false)
        {
            var bSucceed = false;
            try
            {
                var rpcClient = new RpcClient(DpRpcEndpoint);
                var request = "{\"contract\":\"Vantage.Setup\",\"command\":\"Get-Result\",\"payload\":null}";
                // Force-ManualInstall asks DeployAssistant for a manual install instead of only
                // reporting the result of the deployment already chosen.
                if (forceManualInstall)
                {
                    request = "{\"contract\":\"Vantage.Setup\",\"command\":\"Force-ManualInstall\",\"payload\":null}";
                }

                var response = rpcClient.MakeRequest(request, OnVantageServiceInstallationProcess);
                LogUtil.Logger.Info($"{nameof(WaitDeployAssistantResult)}: Response: " + response);
                if (!JsonObject.TryParse(response, out var jsonObject))
                {
                    LogUtil.Logger.Error($"{nameof(WaitDeployAssistantResult)}: Invalid response.");
                    return false;
                }

                var payload = GetJsonObjectStringValue(jsonObject, "payload");
                if (string.IsNullOrEmpty(payload) || !JsonObject.TryParse(payload, out var payloadJson))
                {
                    LogUtil.Logger.Error($"{nameof(WaitDeployAssistantResult)}: Invalid payload.");
                    return false;
                }

                // A missing or non-boolean Succeed reads as false, so such a payload is handled as
                // a failure.
                bSucceed = GetJsonObjectBooleanValue(payloadJson, "Succeed");
                if (bSucceed)
                {
                    LogUtil.Logger.Info($"{nameof(WaitDeployAssistantResult)}: Succeed.");
                    LastExceptionType = string.Empty;
                    LastExceptionStack = string.Empty;
                    LastExceptionMessage = string.Empty;
                    LastPercentage = 100;
                }
                else
                {
                    LogUtil.Logger.Error($"{nameof(WaitDeployAssistantResult)}: Failed.");
                    var lastException = GetJsonObjectObjectValue(payloadJson, "LastException");
                    // LastException is read in three forms. As an object it fills all three
                    // fields. If it is present but not an object, its JSON text becomes the
                    // message. If it is absent, the whole payload's JSON text becomes the message,
                    // and the type and stack are "unknown".
                    if (lastException != null)
                    {
                        LastExceptionType = GetJsonObjectStringValue(lastException, "ExceptionType");
                        LastExceptionStack = GetJsonObjectStringValue(lastException, "ExceptionStack");
                        LastExceptionMessage = GetJsonObjectStringValue(lastException, "ExceptionMessage");
                    }
                    else if (payloadJson.ContainsKey("LastException"))
                    {
                        LastExceptionType = "unknown";
                        LastExceptionStack = "unknown";
                        LastExceptionMessage = payloadJson["LastException"].ToString();
                        LogUtil.Logger.Warn($"{nameof(WaitDeployAssistantResult)}: Failed, incorrect format of exception info");
                    }
                    else
                    {
                        LastExceptionType = "unknown";
                        LastExceptionStack = "unknown";
                        LastExceptionMessage = payloadJson.ToString();
                        LogUtil.Logger.Warn($"{nameof(WaitDeployAssistantResult)}: Failed, but there is no exception info.");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while WaitDeployAssistantResult. ErrMsg: " + ex.Message);
                LastExceptionType = ex.GetType().ToString();
                // A local exception supplies only its type name and message; the stack field is
                // left empty.
                LastExceptionStack = string.Empty;
                LastExceptionMessage = ex.Message;
            }

            return bSucceed;
        }

        /// <summary>
        /// Sends Notify-Exit on a thread-pool thread and returns that task, so callers can wait
        /// until DeployAssistant has been told to exit. Failures are only logged.
        /// </summary>
        internal static Task NotifyDeployAssistExitAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    var rpcClient = new RpcClient(DpRpcEndpoint);
                    var response = rpcClient.MakeRequest("{\"contract\":\"Vantage.Setup\",\"command\":\"Notify-Exit\",\"payload\":null}");
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Info("Exception while NotifyDeployAssistExitAsync. ErrMsg:" + ex.Message);
                }
            });
        }

        /// <summary>
        /// Replies are double-encoded: the outer object's "payload" is a string holding JSON. For
        /// example {"payload":"{\"isReady\":true}"} gives the object {"isReady":true}. Returns null
        /// on empty text, invalid JSON, or a missing or non-string payload.
        /// </summary>
        private static JsonObject GetPayLoadObj(string response)
        {
            if (!string.IsNullOrEmpty(response) && JsonObject.TryParse(response, out var jsonObj))
            {
                var payload = GetJsonObjectStringValue(jsonObj, "payload");
                if (!string.IsNullOrEmpty(payload) && JsonObject.TryParse(payload, out var payloadObj))
                {
                    return payloadObj;
                }
            }
            return null;
        }

        private static Version GetVantageSvcVersionFromJsonObject(JsonObject jsonObj)
        {
            try
            {
                return new Version(GetJsonObjectStringValue(jsonObj, "installedSvcVersion"));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while GetVantageSvcVersionFromJsonObject. ErrMsg: " + ex.Message);
            }
            return new Version("0.0.0.0");
        }

        /// <summary>
        /// Starts DeployAssistant from the DeployAssistant folder under the app's base directory
        /// with /fixDependencies, unless a process named DeployAssistant is already running. It
        /// then polls up to three seconds for the deployment type and returns an empty string if
        /// none arrives.
        /// </summary>
        private static string GetDeploymentType()
        {
            string output;
            for (int i = 0; ; i++)
            {
                var deployAssist = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"DeployAssistant\DeployAssistant.exe"));
                var processesByName = Process.GetProcessesByName("DeployAssistant");
                if (processesByName.Length == 0)
                {
                    Process.Start(new ProcessStartInfo { FileName = deployAssist, Arguments = "/fixDependencies" });
                }
                output = TryGetDeploymentType(3);
                if (!string.IsNullOrWhiteSpace(output))
                {
                    break;
                }
                else if (i >= 0)
                {
                    break;
                }
            }
            return output;
        }

        /// <summary>
        /// Reached from outside the normal launch path. The install page is always shown as
        /// ManualInstall, whatever deployment type DeployAssistant reports; the type is only used
        /// to confirm that DeployAssistant answers. skipAllowInstall bypasses the consent callback.
        /// </summary>
        public static async Task ForceManualInstallDependencies(bool skipAllowInstall = false)
        {
            // Readiness is captured first so that the consent callback can be given the current
            // status.
            var status = await IsDependencyReady();

            // * should never happen: deployment-type cannot be got because something wrong with Deploy Assistant or Vantage Service.
            //   report to server.
            // * should never happen: Show ManualInstall UI if DeployAssistant is not running normally
            var deploymentType = GetDeploymentType();
            if (string.IsNullOrWhiteSpace(deploymentType))
            {
                await ReportFailure(nameof(ForceManualInstallDependencies) + "-Launch-DeployAssist", "Failed to get deployment type");
                return;
            }
            else
            {
                await ShowInstallingPage("ManualInstall");
            }
            // allow manual install
            if (!skipAllowInstall && AllowInstallingDependency != null && await AllowInstallingDependency.Invoke(status) == false)
            {
                CloseDeployAssistant();
                await ReportFailure(nameof(ForceManualInstallDependencies) + "-AllowInstallingDependency",
                    "Click 'No Thanks' in 'Allow Installing Vantage Service' dialog");
                return;
            }
            // Task.WaitAny blocks until either the 20-minute delay or the install finishes; index
            // 0 means the delay won. The install task is not cancelled, and it goes on running
            // after the timeout is reported.
            var timeoutTask = Task.Delay(TimeSpan.FromMinutes(20));

            var resultTask = TriggerDeploymentAndWaitResult(forceManualInstall: true);

            // timeout, so it assumes the installation failed
            if (Task.WaitAny(timeoutTask, resultTask) == 0)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error("HandleLaunchAsync: Install or Upgrade timeout.");
                await ReportFailure(nameof(ForceManualInstallDependencies) +  "-TriggerDeploymentAndWaitResult", "InstallDependencies Timeout");
            }
        }

        /// <summary>
        /// Matches deployment types exactly and case-sensitively. Any other value shows no page and
        /// records no installation start point, and the caller carries on anyway.
        /// </summary>
        private static async Task ShowInstallingPage(string deploymentType)
        {
            switch (deploymentType)
            {
                case "ManualInstall":
                    await VantageUiDispatcher.RunAsync(() =>
                    {
                        NavigatePage?.Invoke(Constants.InstallDependencyPage);
                    });
                    // The start point is saved after navigation, so ConstructInstallationMetrics
                    // can later report this install attempt as an install rather than an upgrade.
                    SvcInstallationMetricsCreator.SaveStartPoint(SvcInstallationStatus.StartInstall);
                    break;

                case "AutoUpdate":
                    DeliveryHelper.SendWithShell(VantageShellMetricsCreator.CreateDependencyUpgradingPageViewMetrics());
                    await VantageUiDispatcher.RunAsync(() =>
                    {
                        NavigatePage?.Invoke(Constants.UpgradingDependencyPage);
                    });
                    SvcInstallationMetricsCreator.SaveStartPoint(SvcInstallationStatus.StartUpgrade);
                    break;
            }
        }

        /// <summary>
        /// Returns true only if the install finishes within 20 minutes and a fresh readiness check
        /// then passes. A missing deployment type, a declined consent or a timeout all return false
        /// after ReportFailure.
        /// </summary>
        private static async Task<bool> InstallDependencies(DependencyStatus status)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Info($"[Startup] InstallDependencies started: {DateTime.Now:O}");

            var deploymentType = GetDeploymentType();
            // * should never happen: deployment-type cannot be got because something wrong with Deploy Assistant or Vantage Service.
            //   report to server.
            // * should never happen: Show ManualInstall UI if DeployAssistant is not running normally
            if (string.IsNullOrWhiteSpace(deploymentType))
            {
                await ReportFailure("Launch-DeployAssist", "Failed to get deployment type");
                return false;
            }

            await ShowInstallingPage(deploymentType);

            // Consent is asked only for ManualInstall, with a case-insensitive comparison; an
            // AutoUpdate proceeds without asking.
            if (deploymentType.Equals("ManualInstall", StringComparison.InvariantCultureIgnoreCase) && AllowInstallingDependency != null && await AllowInstallingDependency.Invoke(status) == false)
            {
                // DeployAssistant was started by GetDeploymentType, so it is told to exit when the
                // user declines.
                CloseDeployAssistant();
                await ReportFailure("AllowInstallingDependency", "Click 'No Thanks' in 'Allow Installing Vantage Service' dialog");
                return false;
            }

            var timeoutTask = Task.Delay(TimeSpan.FromMinutes(20));
            var resultTask = TriggerDeploymentAndWaitResult();

            // timeout, so it assumes the installation failed
            if (Task.WaitAny(timeoutTask, resultTask) == 0)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"InstallDependencies: {deploymentType} timeout.");
                await ReportFailure("TriggerDeploymentAndWaitResult", "InstallDependencies Timeout");
                Evritra.VantageService.Utilities.LogUtil.Logger.Info($"[Startup] InstallDependencies ended: {DateTime.Now:O}");
            }
            else
            {
                bool result = await resultTask;
                return result;
            }

            return false;
        }

        /// <summary>
        /// The DeployAssistant RPC blocks, so it runs on the thread pool. Its own Succeed flag is
        /// not used here; success is decided by a fresh IsDependencyReady, and all three checks
        /// must pass. The outcome picks the next page: the cached URL or the route root on success,
        /// the install-failed page if only the certificate is present, and the certificate-failed
        /// page otherwise.
        /// </summary>
        private static async Task<bool> TriggerDeploymentAndWaitResult(bool forceManualInstall = false)
        {
            await Task.Run(() => WaitDeployAssistantResult(forceManualInstall));
            var dependencyStatus = await IsDependencyReady();
            var succeed = dependencyStatus.IsRootCertReady && dependencyStatus.IsVantageSvcReady && dependencyStatus.IsWebView2RuntimeReady;
            VantageAPI.Instance.StartUpInfo.EndCheckDependencyTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            if (succeed)
            {
                // The UI receives "100" before anything else happens, whatever percentage the last
                // progress message carried.
                RaiseDependencyProgressReported("100");
                // await needed to make sure webview won't navigate to upgrade page
                await NotifyDeployAssistExitAsync();
                // The plugin is reloaded before navigation so that it is in place when the cached
                // page opens.
                BaiyingPluginReInitialize();
                await VantageUiDispatcher.RunAsync(() =>
                {
                    NavigatePage?.Invoke(CacheUrl ?? ConfigAgent.RouteRoot);
                });
                // The metrics task is not awaited, so navigation does not wait for delivery. The
                // certificate-failure branch below reports no installation metrics.
                ReportInstallationMetrics(SvcInstallationStatus.Success);
            }
            else if (dependencyStatus.IsRootCertReady)
            {
                await VantageUiDispatcher.RunAsync(() =>
                {
                    NavigatePage?.Invoke(Constants.InstallDependencyFailedPage);
                });
                ReportInstallationMetrics(SvcInstallationStatus.Fail);
            }
            else
            {
                await VantageUiDispatcher.RunAsync(() =>
                {
                    NavigatePage?.Invoke(Constants.InstallRootCertFailedPage);
                });
            }
            return succeed;
        }

        /// <summary>
        /// Unloads the plugin and clears its path, then runs InitializePlugin and the
        /// OnDependencyReady callback on the UI dispatcher at Send priority, the highest dispatcher
        /// priority. Exceptions are caught and logged without their message.
        /// </summary>
        private static void BaiyingPluginReInitialize()
        {
            try
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("Start to reinitialize BaiyingPlugin after dependency installed");
                BaiyingPlugin.Instance.Unload();
                BaiyingPlugin.Instance.PluginPath = null; //reset for BaiyingPlugin.InitializePlugin()
                VantageUiDispatcher.Run(() =>
                {
                    BaiyingPlugin.Instance.InitializePlugin();
                    BaiyingPlugin.Instance.AppPlugin?.OnDependencyReady();
                }, null, DispatcherPriority.Send);
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("BaiyingPluginReInitialize succeeded");
            }
            catch (Exception)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error("BaiyingPluginReInitialize failed");
            }
        }

        /// <summary>
        /// A blank argument keeps the current value of LastStepName or LastExceptionMessage, so the
        /// failure page can still show details set earlier. The call then records the end time,
        /// opens the install-failed page and sends a Fail metric without awaiting it.
        /// </summary>
        private static async Task ReportFailure(string lastStepName = "", string lastExceptionMessage = "")
        {
            VantageAPI.Instance.StartUpInfo.EndCheckDependencyTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            if (!string.IsNullOrWhiteSpace(lastStepName)) { LastStepName = lastStepName; }
            if (!string.IsNullOrWhiteSpace(lastExceptionMessage)) { LastExceptionMessage = lastExceptionMessage; }
            await VantageUiDispatcher.RunAsync(() =>
            {
                NavigatePage?.Invoke(Constants.InstallDependencyFailedPage);
            });

            ReportInstallationMetrics(SvcInstallationStatus.Fail);
        }

        /// <summary>
        /// Raised with a null sender and the percentage as text, for example "40".
        /// </summary>
        public static event EventHandler<string> DependencyProgressReported;

        public static void RaiseDependencyProgressReported(string percent)
        {
            DependencyProgressReported?.Invoke(null, percent);
        }

        public class DependencyStatus
        {
            public bool IsVantageSvcReady { get; set; }
            public bool IsWebView2RuntimeReady { get; set; }
            public bool IsRootCertReady { get; set; }
            /// <summary>
            /// The root-certificate state does not affect the result. With both the service and
            /// WebView2 missing it returns "VantageSvcNotReady|WebView2RuntimeNotReady"; with only
            /// WebView2 missing it returns "WebView2RuntimeNotReady".
            /// </summary>
            public string GetString()
            {
                if (IsWebView2RuntimeReady && IsVantageSvcReady)
                {
                    return "EveryThingFine";
                }
                var result = String.Empty;
                if (!IsVantageSvcReady)
                {
                    result = "VantageSvcNotReady";
                }
                if (!IsWebView2RuntimeReady)
                    result += string.IsNullOrWhiteSpace(result) ? "WebView2RuntimeNotReady" : "|WebView2RuntimeNotReady";
                return result;
            }
        }

        /// <summary>
        /// Success events, and any event while metrics are enabled, are sent without extra consent.
        /// Otherwise a stored ReportErrorEnabled setting of true sends the event with the second
        /// delivery flag set. If the setting is missing or not "true", the user is asked, the
        /// answer is stored, and the event is built and sent on the thread pool only if they allow
        /// it.
        /// </summary>
        private static async Task ReportInstallationMetrics(SvcInstallationStatus installationStatus)
        {
            if (installationStatus == SvcInstallationStatus.Success || MetricsDeliveryService.Instance.MetricsEnabled)
            {
                var installationEvent = await SvcInstallationMetricsCreator.ConstructInstallationMetrics(installationStatus, false);
                if (installationEvent != null)
                {
                    DeliveryHelper.SendWithShell(installationEvent);
                }

                return;
            }

            // A missing setting gives null text, which TryParse turns into false, so the dialog
            // below is shown.
            bool.TryParse(SettingsAgent.GetValue("MetricsFeature", "ReportErrorEnabled")?.ToString(), out var userConsent);
            if (userConsent)
            {
                var installationEvent = await SvcInstallationMetricsCreator.ConstructInstallationMetrics(installationStatus, userConsent);
                DeliveryHelper.SendWithShell(installationEvent, true);

                return;
            }

            StartupHelper.ShowConsentDialogForReportError(userAllow =>
            {
                SettingsAgent.SetValue("MetricsFeature", "ReportErrorEnabled", userAllow);

                if (userAllow)
                {
                    Task.Run(async () =>
                    {
                        var installationEvent = await SvcInstallationMetricsCreator.ConstructInstallationMetrics(installationStatus, userConsent);
                        DeliveryHelper.SendWithShell(installationEvent, true);
                    });
                }

            });
        }

        #region Helper Functions

        /// <summary>
        /// Each attempt is made before the timeout is checked, so at least one request is made even
        /// with a zero timeout. With 3 seconds and 300 ms pauses this gives roughly ten attempts,
        /// fewer when the RPC is slow. Both an empty reply and an exception lead to a pause and a
        /// retry.
        /// </summary>
        private static string TryGetDeploymentType(int timeoutSeconds)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            do
            {
                try
                {
                    var str = TryGetDeploymentType();
                    if (!string.IsNullOrWhiteSpace(str))
                    {
                        return str;
                    }
                    Sleeper.Wait(300);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Info("Exception while TryGetDeploymentType. ErrMsg: " + ex.Message);
                    // DeploymentAgent process may not be started, wait and retry
                    Sleeper.Wait(300);
                }
            } while (!cts.IsCancellationRequested);
            return string.Empty;
        }

        private static string TryGetDeploymentType()
        {
            var rpcClient = new RpcClient(DpRpcEndpoint);
            // A reply that cannot be parsed, or one without a string payload, gives an empty
            // string, which the caller treats as not ready yet. RPC exceptions reach the caller's
            // retry loop.
            JsonObject.TryParse(rpcClient.MakeRequest("{\"contract\":\"Vantage.Setup\",\"command\":\"Get-DeploymentType\",\"payload\":null}"), out var result);
            return GetJsonObjectStringValue(result, "payload");
        }

        /// <summary>
        /// Runs for every intermediate message of the Get-Result RPC. "HeartBeat" messages only
        /// keep the call alive, and other messages carry StepName and Percentage in the usual
        /// double-encoded payload. It returns ContinueReceiving on every path, even on parse
        /// failures and exceptions, so only the RPC's final reply ends the wait.
        /// </summary>
        private static RpcCallbackResult OnVantageServiceInstallationProcess(string response)
        {
            try
            {
                LogUtil.Logger.Info("OnVantageServiceInstallationProcess: " + response);
                if (response.Equals("HeartBeat"))
                {
                    return RpcCallbackResult.ContinueReceiving;
                }
                else
                {
                    var payLoadObject = GetPayLoadObj(response);
                    if (payLoadObject != null)
                    {
                        LastStepName = GetJsonObjectStringValue(payLoadObject, "StepName");
                        var percentage = (int)GetJsonObjectNumberValue(payLoadObject, "Percentage");
                        // Keeps progress monotonic: if LastPercentage is 40 and a message reports
                        // 35, it stays 40 and "40" is raised again.
                        if (percentage > LastPercentage)
                        {
                            LastPercentage = percentage;
                        }
                        RaiseDependencyProgressReported(LastPercentage.ToString());
                    }
                    else
                    {
                        LogUtil.Logger.Error("Failed to parse installation process intermediate response: " + response);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while OnVantageServiceInstallationProcess. ErrMsg: " + ex.Message);
            }

            return RpcCallbackResult.ContinueReceiving;
        }

        /// <summary>
        /// Each of these getters returns a fixed default (null, empty string, NaN or false) when
        /// the object is null, the key is missing or the value has a different JSON type. No
        /// missing or mistyped field throws.
        /// </summary>
        private static JsonObject GetJsonObjectObjectValue(JsonObject jsonObject, string key)
        {
            if (jsonObject != null && jsonObject.ContainsKey(key) && jsonObject[key].ValueType == JsonValueType.Object)
            {
                return jsonObject[key].GetObject();
            }
            return null;
        }

        private static string GetJsonObjectStringValue(JsonObject jsonObject, string key)
        {
            if (jsonObject != null && jsonObject.ContainsKey(key) && jsonObject[key].ValueType == JsonValueType.String)
            {
                return jsonObject[key].GetString();
            }
            return string.Empty;
        }

        private static double GetJsonObjectNumberValue(JsonObject jsonObject, string key)
        {
            if (jsonObject != null && jsonObject.ContainsKey(key) && jsonObject[key].ValueType == JsonValueType.Number)
            {
                return jsonObject[key].GetNumber();
            }
            return double.NaN;
        }

        private static bool GetJsonObjectBooleanValue(JsonObject jsonObject, string key)
        {
            if (jsonObject != null && jsonObject.ContainsKey(key) && jsonObject[key].ValueType == JsonValueType.Boolean)
            {
                return jsonObject[key].GetBoolean();
            }
            return false;
        }

        /// <summary>
        /// Sends the same Notify-Exit command as NotifyDeployAssistExitAsync, but does not return
        /// the task, so callers go on without waiting. Failures are logged as warnings.
        /// </summary>
        private static void CloseDeployAssistant()
        {
            Task.Run(() =>
            {
                try
                {
                    var rpcClient = new RpcClient(DpRpcEndpoint);
                    var response = rpcClient.MakeRequest("{\"contract\":\"Vantage.Setup\",\"command\":\"Notify-Exit\",\"payload\":null}");
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn("Try close DeployAssistant failed, error: " + ex.Message);
                }
            });
        }

        #endregion

    }
}
