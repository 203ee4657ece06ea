/*
 * Sends named telemetry events through a single shared TelemetryLogger, tagged with the add-in
 * name and its assembly version. Callers reach it through Instance, which creates the logger on
 * first use. Log waits for each send to finish, and turns a failed or rejected send into a log
 * line instead of an exception.
 */
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.TelemetryClient;
using System;

namespace SmartInteractAddin.ContractHandlers
{
    internal class EventLogger
    {
        #region Variables
        /// <summary>
        /// Created lazily by Instance; stays null until the first access.
        /// </summary>
        private static EventLogger g_eventLogger = null;
        private static readonly object g_lockObj = new object();
        private readonly TelemetryLogger _companionTelemetryLogger;
        private static string _version = null;
        #endregion
        #region Constructor and Destructor
        private EventLogger() 
        {
            _companionTelemetryLogger = new TelemetryLogger("SmartInteractAddin", SmartInteractAddin.ContractHandlers.EventLogger.Version, "YOUR_TELEMETRY_APP_ID");
        }
        #endregion

        #region Static methods
        public static EventLogger Instance
        {
            get
            {
                // Without the lock, two first callers could each build a separate EventLogger and
                // TelemetryLogger.
                lock (g_lockObj)
                {
                    if (g_eventLogger == null)
                    {
                        g_eventLogger = new EventLogger();
                    }
                }
                return g_eventLogger;
            }
        }

        private static string Version => _version ?? (_version = typeof(SmartInteractAddin.ContractHandlers.EventLogger).Assembly?.GetName()?.Version?.ToString()) ?? "0.0.0.0";
        #endregion

        #region Methods
        public void Log(string eventName, object data)
        {
            try
            {
                // .Result blocks the caller until the send completes; exceptions raised by the
                // send are caught below.
                var bLogResult = _companionTelemetryLogger.LogEvent(eventName, data, null).Result;
                if (!bLogResult)
                {
                    LogUtil.Logger.Info("EventLogger: was NOT logged");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("EventLogger: Exception while logging a telemetry event: " + ex.Message);
            }

        }
        #endregion
    }
}
