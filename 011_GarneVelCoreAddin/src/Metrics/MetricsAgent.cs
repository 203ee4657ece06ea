/*
 * Sends telemetry events through one shared TelemetryLogger: a record that a legacy fallback
 * succeeded, the update component configuration, and the installed .NET Framework 4.x level read
 * from the registry. Each public method builds an anonymous payload tagged with an actionName
 * under the "GenericAction" event. Each one catches any exception and writes its message as a
 * warning, so a telemetry failure does not reach the caller.
 */
using System;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.TelemetryClient;

namespace GarneVel.CoreAddin.Metrics
{
    public class MetricsAgent
    {
        /// <summary>
        /// Created once, on first use of the class; the version string is the version of this
        /// add-in's assembly.
        /// </summary>
        public static TelemetryLogger TelemetryLogger { get; } = new TelemetryLogger(
            "VantageCoreAddin",
            typeof(MetricsAgent).Assembly.GetName().Version.ToString(),
            "<TELEMETRY_APP_ID>");

        public static void LogLegacyFallbackSucceeded(string url, Exception exception)
        {
            try
            {
                // A null exception is allowed, and exceptionMessage and exceptionType are then
                // sent as null.
                TelemetryLogger.LogEvent("GenericAction", new
                {
                    actionName = "WebAppUpdateLegacyFallbackSucceeded",
                    url,
                    exceptionMessage = exception?.Message,
                    exceptionType = exception?.GetType().ToString(),
                });
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        public static void LogUpdateComponents()
        {
            try
            {
                // GetComponentsInfo runs inside the try, so a failure there is also logged as a
                // warning instead of thrown.
                TelemetryLogger.LogEvent("GenericAction", new
                {
                    actionName = "WebAppUpdateConfig",
                    updateConfig = UpdateManager.GetComponentsInfo()
                });
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        public static void LogDotNetFrameworkVersion()
        {
            try
            {
                TelemetryLogger.LogEvent("GenericAction", new
                {
                    actionName = "DotNetFrameworkVersion",
                    dotNetVersion = GetDotNetFrameworkVersion()
                });
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Registry exceptions are not caught here; they reach the catch in
        /// LogDotNetFrameworkVersion.
        /// </summary>
        private static string GetDotNetFrameworkVersion()
        {
            var releaseKey = Device.Registry.QueryValue($@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\", "Release", true);
            if (releaseKey == null ||
                !int.TryParse(releaseKey, out int release)) return "No 4.5 or later version detected";

            // The arms must stay in descending order because the first match wins. A release of
            // 461814 fails the 533320 and 528040 tests, then matches >= 461808 and returns
            // "4.7.2". Anything below 378389 falls to the default.
            return release switch
            {
                >= 533320 => "4.8.1 or later",
                >= 528040 => "4.8",
                >= 461808 => "4.7.2",
                >= 461308 => "4.7.1",
                >= 460798 => "4.7",
                >= 394802 => "4.6.2",
                >= 394254 => "4.6.1",
                >= 393295 => "4.6",
                >= 379893 => "4.5.2",
                >= 378675 => "4.5.1",
                >= 378389 => "4.5",
                _ => "No 4.5 or later version detected",
            };
        }
    }
}
