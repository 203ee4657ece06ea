/*
 * Sends a metric event as a telemetry RPC call. SendToGTADirectAsync packs the event into a nested
 * request, stamps it with the addin file version and a formatted local time, and issues the call
 * on a thread-pool task. The addin version is read from a DLL beside the executing assembly and
 * cached after the first lookup.
 */
using VantageMCPServer.Models;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Evritra.VantageService.Utilities;
using System.Threading.Tasks;
using System.Security.Cryptography;
using GarneVel;

namespace VantageMCPServer.Utils
{
    internal static class MetricsHelper
    {
        /// <summary>
        /// Null means not yet looked up; every path in GetAddinVersion, fallbacks included, stores
        /// a value, so later calls skip the file checks.
        /// </summary>
        private static string cachedAddinVersion;

        private static string GetAddinVersion() {
            if (cachedAddinVersion != null) {
                return cachedAddinVersion;
            }
            // The default is used when the assembly location or directory is empty, the DLL is
            // absent, its FileVersion is empty, or reading it throws.
            const string defaultVersion = "1.0.0.0";
            string execPath = System.Reflection.Assembly.GetExecutingAssembly()?.Location;
            if (string.IsNullOrEmpty(execPath)) {
                return cachedAddinVersion = defaultVersion;
            }
            string execDir = Path.GetDirectoryName(execPath);
            if (string.IsNullOrEmpty(execDir)) {
                return cachedAddinVersion = defaultVersion;
            }
            string addinPath = Path.Combine(execDir, "VantageMCPAddin.dll");
            if (!File.Exists(addinPath)) {
                return cachedAddinVersion = defaultVersion;
            }
            try {
                string v = FileVersionInfo.GetVersionInfo(addinPath).FileVersion;
                string result = string.IsNullOrEmpty(v) ? defaultVersion : v;
                cachedAddinVersion = result;
                return result;
            }
            catch (Exception ex) {
                LogUtil.Logger.Warn("failed to get addin version: " + ex.Message);
                return cachedAddinVersion = defaultVersion;
            }
        }

        internal static Task SendToGTADirectAsync(this MetricEvent metricEvent)
        {
            if (metricEvent.EventData == null)
            {
                Logger.Error("SendToTelemetryAddin error: invalid data " + metricEvent.ToJson());
                return null;
            }    

            object eventData = metricEvent.EventData;
            // The data object is serialized to a JSON string before the outer request is
            // serialized, and eventData is serialized separately too, so the receiver gets JSON
            // text nested inside JSON string fields.
            var request = new
            {
                svcName = "Vantage.Telemetry",
                method = "LogEvent",
                data = new
                {
                    serialNumber = "ZN8F02EQU628",
                    addinName = "VantageMCPAddin",
                    addinVersion = GetAddinVersion(),
                    posId = "",
                    eventName = metricEvent.EventName,
                    eventData = eventData != null ? eventData.ToJson() : null,
                    eventDate = FormatLudpDateTime(DateTimeOffset.Now),
                }.ToJson(),
            };

            // The call runs on the thread pool; exceptions from MakeRequest are logged as
            // warnings, so they do not fault the returned task.
            return Task.Run(() =>
            {
                RpcClient rpc = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                try
                {                        
                    rpc.MakeRequest(request.ToJson());
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn("metric warning: " + ex.Message);
                }
            });
        }

        public static string FormatLudpDateTime(DateTimeOffset date)
        {
            try
            {
                // Invariant culture fixes the digits and separators regardless of the current
                // culture; zzz adds the local offset, giving a time part such as T14:05:09+08:00.
                string formatedDateTimeString = date.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
                return formatedDateTimeString;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("failed to format datetime info:" + ex.Message);
                // The fallback formats the current time, not the requested one.
                return DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
            }
        }
    }
}
