using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.TelemetryClient;
using Newtonsoft.Json.Linq;
using DeviceSettingsHeartbeatAddin.Model.BatteryMgmt;

namespace DeviceSettingsHeartbeatAddin.Services
{
    /// <summary>
    /// Hands the heartbeat's metrics to telemetry: one telemetry app per metrics scope, the Baiying scope as the
    /// app baiying (whose metrics toggle is HKCU Software\Evritra\Metrics baiying), the others as the companion app
    /// (toggle com.evritra.companion). A settings report goes out as the event "DeviceSettings", the capability list
    /// as the event "Capability" of the Vantage scope.
    /// </summary>
    public class EventLogger
    {
        public enum MetricsApp
        {
            Vantage,
            SE,
            Baiying,
            SmartFeature,
            BatteryBigData,
        }

        private static readonly Lazy<EventLogger> _instance = new Lazy<EventLogger>(() => new EventLogger());

        private readonly Dictionary<MetricsApp, TelemetryLogger> _loggers = new Dictionary<MetricsApp, TelemetryLogger>();

        public static EventLogger Instance => _instance.Value;

        /// <summary>Sends a settings report, the JSON {"settings_list": [{"name","value"}...]}.</summary>
        public void Log(string settingsReport, MetricsApp metricsApp)
        {
            Send(metricsApp, "DeviceSettings", JObject.Parse(settingsReport));
        }

        public void LogCapability(MetricsCapabilityList capabilityList)
        {
            Send(MetricsApp.Vantage, "Capability", capabilityList);
        }

        private void Send(MetricsApp metricsApp, string eventName, object data)
        {
            try
            {
                TelemetryLogger logger;
                lock (_loggers)
                {
                    if (!_loggers.TryGetValue(metricsApp, out logger))
                    {
                        var version = typeof(EventLogger).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
                        logger = _loggers[metricsApp] = metricsApp == MetricsApp.Baiying
                            ? new TelemetryLogger("baiying", version, "baiying")
                            : new TelemetryLogger("DeviceSettingsHeartbeat." + metricsApp, version, "com.evritra.companion");
                    }
                }

                if (!logger.LogEvent(eventName, data).Result)
                {
                    LogUtil.Logger.Info($"EventLogger: {metricsApp} {eventName} was NOT logged");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"EventLogger: exception while logging {metricsApp} {eventName}: {ex.Message}");
            }
        }
    }
}
