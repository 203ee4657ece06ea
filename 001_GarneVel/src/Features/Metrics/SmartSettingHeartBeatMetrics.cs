/*
 * Reports the state of each smart setting as a heart-beat metric at a fixed interval. Run loops
 * while isRunning stays true and sleeps for the given delay before each pass. Each pass parses
 * App.SmartSettingsStatus as a JSON array and sends one metric event per element through
 * DeliveryHelper.SendWithShell. A parse or field error ends the rest of that pass and is logged,
 * and the loop then waits for the next delay.
 */
using Features.Metrics.Helper;
using Features.Metrics.Models;
using Evritra.VantageService.Utilities;
using System.Text.Json.Nodes;

namespace GarneVel.Features.Metrics
{
    public static class SmartSettingHeartBeatMetrics
    {
        /// <summary>
        /// Stops a second Run from starting a second loop. Clearing it ends the loop only after the
        /// current delay, and the pass after that delay still runs first.
        /// </summary>
        public static bool isRunning = false;
        public static async void Run(int delay = 43200000) // 12hours
        {
            if (isRunning)
            {
                return;
            }
            isRunning = true;

            while (isRunning)
            {
                await Task.Delay(delay);

                if (!string.IsNullOrWhiteSpace(App.SmartSettingsStatus))
                {
                    try
                    {
                        var jsonArray = JsonNode.Parse(App.SmartSettingsStatus).AsArray();
                        foreach (var item in jsonArray)
                        {
                            // Each element must have an id and a boolean checked field. If either
                            // is missing, an exception goes to the catch below and the remaining
                            // elements in this pass are skipped.
                            Dictionary<string, object> eventData = new()
                            {
                               { "ItemName", item["id"].ToString() },
                               { "ItemValue", (bool)item["checked"] },
                               { "EventType", "heart-beat" },
                               { "ItemParent", "dashboard" }
                            };

                            var metricEvent = new MetricEvent("HeartBeat", eventData, "LogEvent", false, null);
                            DeliveryHelper.SendWithShell(metricEvent);
                            LogUtil.Logger.Trace("SmartSettingStatus HeartBeat Metrics Sent.");
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Error("SmartSettingHeartBeatMetrics:" + e.Message);
                    }
                }
                else
                {
                    LogUtil.Logger.Error("SmartSettingHeartBeatMetrics: no data");
                }

            }
        }
    }
}
