/*
 * Builds "diagnostics" metric events with fixed module, task and step ids for two failures: a
 * WebView2 process failing while loading web content, and metrics delivery failing to append user
 * and channel info. Both are sent through "LogEvent" with false as the fourth argument and no app
 * id.
 */
using Features.Metrics.Models;
using GarneVel.Features.Metrics.Helper;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace GarneVel.Features.Metrics.MetricEventCreator
{
    public class DiagnosticsMetricsCreator
    {
        private const string DiagnosticsEvent = "diagnostics";

        /// <summary>
        /// The exit code goes under "code", and the free-text reason is stored under the
        /// "stacktrace" key.
        /// </summary>
        internal static MetricEvent ConstructWv2ProcessFailedMetrics(string failureKind, int exitCode, string reason)
        {
            Dictionary<string, object> eventData = new Dictionary<string, object>
            {
                { "module_id", "WebView2" },
                { "task_id", "LoadWebContent" },
                { "step_id", "ProcessFailed" },
                { "description", failureKind },
                { "code", exitCode },
                { "stacktrace", reason },
            };

            return new MetricEvent(DiagnosticsEvent, eventData, "LogEvent", false, null);
        }

        /// <summary>
        /// The raw metrics string is stored unchanged, so the failed payload can be inspected.
        /// </summary>
        internal static MetricEvent ConstructAppendUserInfoFailedMetrics(string rawMetrics)
        {
            Dictionary<string, object> eventData = new Dictionary<string, object>
            {
                { "module_id", "MetricsDeliveryService" },
                { "task_id", "AppendUserAndChannelInfo" },
                { "step_id", "AppendUserAndChannelInfo" },
                { "raw_metrics", rawMetrics },
            };

            return new MetricEvent(DiagnosticsEvent, eventData, "LogEvent", false, null);
        }
    }
}
