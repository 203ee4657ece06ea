/*
 * Answers the MetricPreferences get and set commands for metrics opt-in. For the apps identified
 * by VantageId and BaiyingId, the state is a per-app value under a user registry key, read and
 * written inside an ImpersonateHelper scope. For LDIId it is the machine-wide Enabled value, which
 * is changed by launching a separate executable and then reading the value back. Setting the state
 * for the app that matches the running add-in also raises PrivacyOptionChanged while
 * SettingOptinDoneSignal is reset, and the telemetry handlers wait on that signal before accepting
 * any event.
 */
using System;
using System.IO;
using System.Threading;
using Common.MetricsUploader;
using Common.PayloadTypes.MetricPreferences;
using Common.Utils;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.ProcessUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Common.ContractHandlers
{
    internal static class MetricsPreferenceResponder
    {
        /// <summary>
        /// Raised by SetAppMetricsSetting with null as sender and true only when the requested
        /// state is exactly "on".
        /// </summary>
        public static EventHandler<bool> PrivacyOptionChanged { get; set; }

        private const string VantageId = "com.evritra.companion";
        private const string BaiyingId = "baiying";
        private const string LDIId = "com.evritra.LDI";
        private const string VantageMetricsRegKey = @"HKCU\Software\Evritra\Metrics";
        private const string LdiMetricRegKey = @"HKLM\SOFTWARE\Evritra\AnonymousMetrics";
        private const string OnValue = "1";
        private const string OffValue = "0";
        private const string On = "on";
        private const string Off = "off";
        private const string OnForLDIId = "On";  // LDI requires different user input
        private const string OffForLDIId = "Off";

        // We need to by default allow the optin command to come in
        public static readonly ManualResetEvent SettingOptinDoneSignal = new ManualResetEvent(true);

        /// <summary>
        /// Writes the current state into the incoming AppIdentifier and returns it serialized as an
        /// AppMetricSettingResponse. For VantageId and BaiyingId a stored "1" gives "on", and any
        /// other stored value, including none, gives "off". For LDIId the result is the capitalized
        /// "On" or "Off" and RequireAdmin reports "true". Any other id gets a 404 END response.
        /// </summary>
        public static Response GetAppMetricsSetting(string payload, Action<Response> progressCallback)
        {
            var appIdentifier = Serialization<AppIdentifier>.FromJson(payload);
            switch (appIdentifier.App.Id)
            {
                case BaiyingId:
                case VantageId:
                    using (new ImpersonateHelper())
                    {
                        // The value name is the app id itself, so each of the two apps has its own
                        // entry under the same key.
                        var metricsValue = Device.Registry.QueryValue(VantageMetricsRegKey, appIdentifier.App.Id, true);
                        appIdentifier.App.MetricCollectionState = metricsValue == OnValue ? On : Off;
                        appIdentifier.App.RequireAdmin = "false";
                    }
                    break;
                case LDIId:
                    appIdentifier.App.MetricCollectionState = CheckLDIRegistryResult(OnValue) ? OnForLDIId : OffForLDIId;
                    appIdentifier.App.RequireAdmin = "true";
                    break;
                default:
                    return new Response
                    {
                        ErrorDesc = appIdentifier.App.Id + " is not supported",
                        ErrorCode = 404,
                        Type = ResponseType.END
                    };
            }

            var result = new AppMetricSettingResponse { App = appIdentifier.App }.ToJson();

            return new Response { Payload = result };
        }

        /// <summary>
        /// Applies a requested state, and the comparison text differs per app. VantageId and
        /// BaiyingId must send exactly "on" to enable. The LDIId state is lowercased first, so
        /// "On", "ON" or "on" all enable it. Anything else, including null, disables. Returns 404
        /// for unknown ids, 498 when the LDI change cannot be confirmed, and code 0 otherwise.
        /// </summary>
        public static Response SetAppMetricsSetting(string payload, Action<Response> progressCallback)
        {
            var appIdentifier = Serialization<AppIdentifier>.FromJson(payload);
            string optInDecision;
            switch (appIdentifier.App.Id)
            {
                case BaiyingId:
                case VantageId:
                    optInDecision = appIdentifier.App.MetricCollectionState;
                    break;
                case LDIId:
                    optInDecision = appIdentifier.App.MetricCollectionState?.ToLower();
                    break;
                default:
                    return new Response
                    {
                        ErrorDesc = appIdentifier.App.Id + " is not supported",
                        ErrorCode = 404,
                        Type = ResponseType.END
                    };
            }

            // Only the app belonging to the running add-in, as decided by ShouldCacheUserOption,
            // notifies listeners.
            if (ShouldCacheUserOption(appIdentifier.App.Id))
            {
                // While the signal is reset, HandleMetricRequest and HandleLogCompoundEventCmd
                // block in WaitOne, so no event is accepted until listeners have seen the new
                // choice; the lambda given to DisposeAction sets the signal again.
                SettingOptinDoneSignal.Reset();
                using (new DisposeAction(() => { SettingOptinDoneSignal.Set(); }))
                {
                    PrivacyOptionChanged?.Invoke(null, appIdentifier.App.MetricCollectionState == On);
                }
            }

            // The two user-scoped apps store "1" or "0" directly. LDIId goes through
            // SetMetricsStatusThroughPrivilegedProcess instead, and only a false result from it
            // produces an error response.
            if (appIdentifier.App.Id == VantageId || appIdentifier.App.Id == BaiyingId)
            {
                using (new ImpersonateHelper())
                {
                    var regValue = appIdentifier.App.MetricCollectionState == On ? OnValue : OffValue;
                    Device.Registry.WriteValue(VantageMetricsRegKey, appIdentifier.App.Id, regValue, true);
                }

            }
            else if (!SetMetricsStatusThroughPrivilegedProcess(optInDecision == On ? OnValue : OffValue))
            {
                return new Response
                {
                    ErrorDesc = "The action failed.",
                    ErrorCode = 498,
                    Type = ResponseType.END
                };
            } // LDI Path

            return new Response
            {
                ErrorDesc = "Success",
                ErrorCode = 0,
                Type = ResponseType.END
            };
        }

        /// <summary>
        /// Reads the add-in name that AddinEntry registers in Ioc under "addinName". True only for
        /// the pairs GenericTelemetryAddin with VantageId and GenericPRCTelemetryAddin with
        /// BaiyingId.
        /// </summary>
        private static bool ShouldCacheUserOption(string appId)
        {
            var iocAddinName = Ioc.GetStringValue("addinName");
            var isVantageInGenericAddin = (iocAddinName == "GenericTelemetryAddin" && appId == VantageId);
            var isBaiyingInPrcAddin = (iocAddinName == "GenericPRCTelemetryAddin" && appId == BaiyingId);
            return isVantageInGenericAddin || isBaiyingInPrcAddin;
        }

        /// <summary>
        /// True only when the HKLM Enabled value equals settingValue exactly. A failed read is
        /// logged and treated as a mismatch, so callers cannot tell a different value from an
        /// unreadable one.
        /// </summary>
        private static bool CheckLDIRegistryResult(string settingValue)
        {
            try
            {
                var s = Device.Registry.QueryValue(LdiMetricRegKey, "Enabled", false);
                if (s == settingValue)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                 Logger.Error($"Failed to check register state: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// CodeBase is a file URI. Taking its Path and unescaping it turns sequences such as %20
        /// back into spaces before the directory part is extracted.
        /// </summary>
        private static string GetCurrentDllPath()
        {
            var uriBuilder = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path));
        }

        /// <summary>
        /// Call the process running under the trusted service. 
        /// Set the registry to collect the LDI metrics.
        /// </summary>
        private static bool SetMetricsStatusThroughPrivilegedProcess(string settingValue)
        {
            // Success is judged only by reading the registry afterwards, not by the process exit
            // code. Any exception, including one from the launch, yields false.
            var successful = true;
            try
            {
                // Check the authority before running it.
                var fileToRun = Path.Combine(GetCurrentDllPath(),"EvritraPrivilegedMetricsPreferences.exe");
                // If CVHelper.IsAssemblyTrusted rejects the executable located next to this
                // assembly, nothing is launched and false is returned.
                if (!CVHelper.IsAssemblyTrusted(fileToRun, out var _)) 
                {
                    Logger.Warn($"EvritraMetricCollectionState is not signed by Evritra. File Path: {fileToRun}");
                    return false;
                }

                var cmdPath = Path.Combine(Environment.SystemDirectory, "cmd.exe");
                using (var processLauncher = new ProcessLauncher())
                {
                    // With cmd /c the outermost pair of quotes is stripped. That leaves the quoted
                    // executable path followed by the app id and the "1" or "0" value as its
                    // arguments.
                    var process = processLauncher.LaunchUserProcess(cmdPath, $"/c \"\"{fileToRun}\" com.evritra.LDI {settingValue}\"");
                    // Waits at most 128 seconds. If the process has not finished by then, the
                    // registry check below sees whatever value is present at that moment.
                    process.WaitForExit(128000);
                }

                // Check the value in registry. If it isn't expected, turn the flag to false.
                if (!CheckLDIRegistryResult(settingValue))
                {
                    successful = false;
                }

            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to Save Metric State: {ex.Message}");
                successful = false;
            }
            return successful;
        }
    }
}
