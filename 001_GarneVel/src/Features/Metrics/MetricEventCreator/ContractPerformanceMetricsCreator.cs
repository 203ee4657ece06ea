/*
 * Turns a JSON contract request, an optional JSON response and a measured time into a
 * "ContractPerformance" metric. It does this only when the response's Performance map does not
 * describe an expected result. A missing response is replaced by a synthetic -999 error.
 * IsExpectedResult reads the ErrorCode and service entries through ExtractPropertyAsLong, which
 * falls back to 0. Any exception is logged and yields null, so callers get null both for filtered
 * results and for failures.
 */
using Features.Metrics.Models;
using GarneVel.Features.Metrics.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace GarneVel.Features.Metrics.MetricEventCreator
{
    public sealed class ContractPerformanceMetricsCreator
    {
        internal static MetricEvent CreateEvent(string requestStr, long timeSpan, string responseStr, string errorMsg)
        {
            if (string.IsNullOrEmpty(requestStr)) return null;
            try
            {
                var req = Request.FromJson(requestStr);
                // The synthetic response carries ErrorCode "-999" in Performance, so
                // IsExpectedResult sees a non-zero code and the event is always reported.
                var resp = string.IsNullOrEmpty(responseStr)
                    ? new Response { ErrorCode = -999, ErrorDesc = errorMsg, Performance = new Dictionary<string, string> { { "ErrorCode", "-999" } } }
                    : Response.FromJson(responseStr);

                // If a parsed response has no Performance map, an empty one is used. Both codes
                // then read as 0, so the result counts as expected and is dropped.
                resp.Performance ??= new Dictionary<string, string>();

                if (IsExpectedResult(resp.Performance))
                    return null;

                // The shell timing is added only after filtering, and it overwrites any existing
                // "shell" entry.
                resp.Performance["shell"] = $"{timeSpan}";

                string host = string.Empty;
                string uriPath = string.Empty;
                if (Utils.LastLaunchUrl != null)
                {
                    var lastUri = new Uri(Utils.LastLaunchUrl);
                    host = lastUri.Authority;
                    uriPath = lastUri.AbsolutePath;
                }

                var eventData = new Dictionary<string, object>
                {
                    { "Contract", req.Contract },
                    { "Command", req.Command },
                    { "Performance", resp.Performance },
                    { "ErrorCode", resp.ErrorCode },
                    { "ErrorMessage", resp.ErrorDesc ?? string.Empty },
                    { "Host", host },
                    { "UriPath", uriPath }
                };

                    return new MetricEvent(
                    "ContractPerformance",
                    eventData,
                    "LogEvent",
                    false,
                    null);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"Error when sending contract performance metrics: {ex.Message}");
            }
            return null;
        }

        private static bool IsExpectedResult(Dictionary<string, string> dic)
        {
            long errorCode = ExtractPropertyAsLong(dic, "ErrorCode");
            long serviceCode = ExtractPropertyAsLong(dic, "service");

            // ErrorCode "0" with service "1500" is expected and dropped. Service "2500" or a
            // non-zero ErrorCode is reported.
            return errorCode == 0 && serviceCode < 2000;
        }

        /// <summary>
        /// Returns 0 when the key is absent or its value does not parse, so a garbled ErrorCode
        /// counts as success.
        /// </summary>
        private static long ExtractPropertyAsLong(Dictionary<string, string> dic, string property)
        {
            long value = 0;
            if (dic.ContainsKey(property))
            {
                try
                {
                    value = long.Parse(dic[property]);
                }
                catch { }
            }
            return value;
        }
    }
}
