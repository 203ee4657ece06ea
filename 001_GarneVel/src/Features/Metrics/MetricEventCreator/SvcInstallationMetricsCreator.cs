/*
 * Records a service install or upgrade as a pair of "SrvUpgrade" events linked through a start
 * point persisted in settings. SaveStartPoint stores a serialized start event under
 * MetricsFeature/StartInstallationKey if none is stored yet. ConstructInstallationMetrics later
 * reads and deletes it, then pairs it with a fresh finish event that takes over the start's
 * OriginVersion and StartTime. SaveStartPoint must run first, otherwise the construct step returns
 * null. Both methods set the static InstallationRun flag that AppLaunchMetricsCreator copies into
 * every task event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Features.Metrics.Models;
using Evritra.VantageService.Utilities;
using GarneVel.Dependency;
using GarneVel.Features.Metrics.Services;
using GarneVel.Features.Storage;
using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil.SerializeUtil;

namespace GarneVel.Features.Metrics.MetricEventCreator
{
    public sealed class SvcInstallationMetricsCreator
    {
        private const string StartInstallationKey = "StartInstallationKey";
        private const string InstallOrUpgradeEvent = "SrvUpgrade";

        /// <summary>
        /// Starts false and becomes true once either installation method runs. No shown code resets
        /// it.
        /// </summary>
        public static bool InstallationRun
        {
            get;
            private set;
        }

        internal static async Task<MetricEvent[]> ConstructInstallationMetrics(SvcInstallationStatus status, bool askForConsent, string message = "")
        {
            // Set before the early returns, so the flag is true even when no start point is
            // stored.
            InstallationRun = true;

            string info = (SettingsAgent.GetValue("MetricsFeature", StartInstallationKey) as string);
            if (string.IsNullOrEmpty(info))
            {
                return null;
            }

            MetricEvent previousMetricEvent;
            try
            {
                // The key is deleted before deserializing, so a malformed stored value is not
                // retried: it is logged, null is returned and the value is gone.
                SettingsAgent.DeleteKey("MetricsFeature", StartInstallationKey);
                previousMetricEvent = SerializeUtil.Serialization<MetricEvent>.FromJson(info);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("deserialize $" + info + " error: $" + e.Message);
                return null;
            }

            if (previousMetricEvent == null)
            {
                return null;
            }

            // The finish event takes OriginVersion and StartTime from the start event, so the pair
            // describes one run. It keeps its own EndTime, and both events get the same
            // AskForReportError value.
            MetricEvent finishEvent = await CreateEvent(status, message);
            ((dynamic)finishEvent.EventData)["OriginVersion"] = ((dynamic)previousMetricEvent.EventData)["OriginVersion"];
            ((dynamic)finishEvent.EventData)["StartTime"] = ((dynamic)previousMetricEvent.EventData)["StartTime"];
            ((dynamic)finishEvent.EventData)["AskForReportError"] = askForConsent;
            ((dynamic)previousMetricEvent.EventData)["AskForReportError"] = askForConsent;
            return new MetricEvent[] { previousMetricEvent, finishEvent };
        }

        internal static async Task SaveStartPoint(SvcInstallationStatus status, string message = "")
        {
            InstallationRun = true;

            // Only the first start point is kept. Later calls find a stored value and do nothing,
            // which preserves the earliest StartTime.
            if (SettingsAgent.GetValue("MetricsFeature", StartInstallationKey) == null)
            {
                SettingsAgent.SetValue(
                    "MetricsFeature",
                    StartInstallationKey,
                    (await CreateEvent(status, message)).ToJson());
            }
        }

        /// <summary>
        /// OriginVersion falls back to "none". TargetVersion uses AppxSvcVer if set, otherwise it
        /// awaits GetAppxSvcVersion and can end up null. StartTime and EndTime are the same local
        /// time, to the second, in invariant culture.
        /// </summary>
        internal async static Task<MetricEvent> CreateEvent(SvcInstallationStatus status, string message = "")
        {
            Dictionary<string, object> data = new Dictionary<string, object>
                {
                    { "InstallStatus", status.ToString() },
                    { "OriginVersion", DependencyAgent.InstalledSvcVer?.ToString()??"none"},
                    { "TargetVersion", DependencyAgent.AppxSvcVer?.ToString() ?? (await DependencyAgent.GetAppxSvcVersion())?.ToString()},
                    { "StartTime", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) },
                    { "EndTime", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) },
                    { "Message", message },
                };
            // Only failures add the last step name and the exception details recorded by
            // DependencyAgent.
            if (status == SvcInstallationStatus.Fail)
            {
                data["LastStep"] = DependencyAgent.LastStepName;
                data["ExceptionType"] = DependencyAgent.LastExceptionType;
                data["ExceptionStack"] = DependencyAgent.LastExceptionStack;
                data["ExceptionMessage"] = DependencyAgent.LastExceptionMessage;
            }
            return new MetricEvent(
                InstallOrUpgradeEvent,
                data,
                "LogEvent",
                false,
                null);
        }
    }
}
