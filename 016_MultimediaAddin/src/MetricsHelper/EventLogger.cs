/*
 * Sends the addin's telemetry events through one lazily created, process-wide TelemetryLogger. The
 * user's opt-in is read from the registry once, when the instance is built, and Log drops every
 * event while that flag is false. Log waits synchronously for each send and reports failures only
 * to the local log.
 */
using Evritra.VantageService.Utilities;
using System;
using Evritra.VantageService.Utilities.TelemetryClient;

namespace MultimediaAddin.MetricsHelper
{
    //Singleton class, handle Metrics events sending.
    class EventLogger
    {
        private static readonly object g_lockObj = new object();
        private static EventLogger g_eventLogger = null;
        private bool _isAllowCollectMetrics;
        private static string _multimediaAddinVersion = null;
        private readonly TelemetryLogger _companionTelemetryLogger;
        private const string TelemetryProductName = "MultimediaAddin";

        /// <summary>
        /// EventLogger constructor
        /// </summary>
        private EventLogger()
        {
            _companionTelemetryLogger =
                new TelemetryLogger(TelemetryProductName, MultimediaAddinVersion, "YOUR_TELEMETRY_APP_ID");
            _isAllowCollectMetrics = IsAllowCollectMetrics();
        }

        /// <summary>
        /// Instance getter.
        /// </summary>
        public static EventLogger Instance
        {
            get
            {
                // Locking on every access ensures only one instance is constructed, even when
                // threads race on first use.
                lock (g_lockObj)
                {
                    if (g_eventLogger == null)
                    {
                        g_eventLogger = new EventLogger();
                    }
                    return g_eventLogger;
                }
            }
        }

        private static string MultimediaAddinVersion
        {
            get
            {
                // Computed on first use only. In this class its sole caller is the constructor,
                // which runs under the Instance lock.
                if (_multimediaAddinVersion == null)
                {
                    _multimediaAddinVersion = typeof(EventLogger).Assembly?.GetName()?.Version?.ToString();
                }
                return _multimediaAddinVersion ?? "0.0.0.0";
            }
        }

        /// <summary>
        /// Read UWP Registry to find if allow collect metrics
        /// </summary>
        /// <returns>true/false</returns>
        private bool IsAllowCollectMetrics()
        {
            string regPath = "Software\\Evritra\\Metrics";
            string itemName = "com.evritra.companion";
            using (var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regPath))
            {
                if (rk != null)
                {
                    // Read as a string with default "0". Only the exact string "1" enables
                    // collection, so a missing key, a missing value or any other text leaves it
                    // disabled.
                    string value = (string)rk.GetValue(itemName, "0");
                    rk.Close();
                    if (value == "1") return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Log event.
        /// </summary>
        /// <param name="userEvent"></param>
        public void Log(UserEventObject userEvent)
        {
            try
            {
                // The flag was fixed at construction, so enabling metrics in the registry later
                // has no effect until a new process creates the instance.
                if (!_isAllowCollectMetrics || userEvent == null || string.IsNullOrWhiteSpace(userEvent.EventName))
                {
                    LogUtil.Logger.Error($"EventLogger: Telemetry parameter invalid or not allowed. Allow: {_isAllowCollectMetrics}, Event: {userEvent}, Name: {userEvent?.EventName}");
                    return;
                }

                // v2 Telemetry.
                if (!_companionTelemetryLogger.LogEvent(userEvent.EventName, userEvent.EData, null).Result)
                {
                    // Blocks on the task's Result. A false result is only logged, and the event is
                    // not retried.
                    LogUtil.Logger.Info($"EventLogger: {userEvent.EventName} was NOT logged");
                    return;
                }
            }
            catch (Exception e)
            {
                // Exceptions from the send, including those surfaced through Result, are caught so
                // a telemetry failure never reaches the caller.
                LogUtil.Logger.Error($"EventLogger: Exception while logging a telemetry event. Msg: {e.Message}");
            }
        }
    }
}
