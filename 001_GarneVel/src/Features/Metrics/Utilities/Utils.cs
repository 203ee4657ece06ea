/*
 * Provides date formatting for the metrics code and two calls over an RPC channel named by a fixed
 * identifier. GetHypothesis asks the Utilities.DeviceFilter contract to calculate HypothesisGroups
 * and unpacks the result dictionary from the response payload. It returns null on any failure.
 * SendToGTADirectAsync wraps a metric event as a Vantage.Telemetry request and sends it on a
 * thread-pool task, and it logs RPC errors instead of throwing them.
 */
using GarneVel;
using GarneVel.RpcCommon;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel.Utilities;
using Newtonsoft.Json;
using System.Globalization;


namespace GarneVel.Features.Metrics.Utilities
{
    public sealed class Utils
    {
        public static string LastLaunchUrl { get; set; }

        /// <summary>
        /// Produces a timestamp to the second with a colon in the offset, for example ending in
        /// +08:00, using invariant culture so the format does not depend on the user's locale.
        /// </summary>
        public static string FormatLudpDateTime(DateTimeOffset date)
        {
            try
            {
                return date.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"failed to format datetime info:{ex.Message}");
                // If formatting fails, the current time is returned in place of the given date, so
                // the caller still gets a valid timestamp string.
                return DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
            }
        }

        internal static Dictionary<string, object> GetHypothesis()
        {
            var request = new
            {
                contract = "Utilities.DeviceFilter",
                command = "calc",
                payload = "{\"var\":\"HypothesisGroups\"}"
            };

            var RpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            try
            {
                // The reply is parsed twice: first into a Response, then its Payload string into
                // an object with a result dictionary. An error at either step, or in the request
                // itself, is logged as a warning and leads to the null return.
                var response = JsonConvert.DeserializeAnonymousType(Response.FromJson(RpcClient.MakeRequest(Evritra.VantageService.Utilities.SerializeUtil.SerializeUtil.ToJson(request))).Payload, new
                {
                    result = new Dictionary<string, object>()
                });
                return response.result;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("metric warning: " + ex.Message);
            }

            return null;
        }


        internal static Task SendToGTADirectAsync(global::Features.Metrics.Models.MetricEvent metricEvent)
        {
            // In this case a null Task is returned, not a completed one, so a caller that awaits
            // the result must expect null.
            if (string.IsNullOrEmpty(metricEvent.CommandName) || metricEvent.EventData == null)
            {
                LogUtil.Logger.Error("SendToTelemetryAddin error: invalid data " + metricEvent.ToJson());
                return null;
            }

            // The inner payload is serialized to a string inside the outer request, and EventData
            // is serialized once more inside it, so the event data travels as a JSON string within
            // a JSON string. An empty AppID falls back to a fixed id.
            var request = new
            {
                Contract = "Vantage.Telemetry", // this field required for all requests.
                Command = metricEvent.CommandName,
                Payload = Evritra.VantageService.Utilities.SerializeUtil.SerializeUtil.ToJson(new
                {
                    AppId = string.IsNullOrEmpty(metricEvent.AppID) ? "WT5ODW8V3669" : metricEvent.AppID,
                    SysId = "vantage3",
                    Version = GarneVel.Features.Metrics.Helper.MetricPacker.GetVersionString(), // e.g. V3.5.79
                    Option = string.Empty,
                    EventName = metricEvent.EventName,
                    EventData = ((object)metricEvent.EventData)?.ToJson(),
                    Timestamp = FormatLudpDateTime(DateTimeOffset.Now)
                })
            };

            // The request, including its Timestamp, is built before the task is queued, so the
            // timestamp records when the method was called rather than when the RPC is sent.
            return Task.Run(() =>
            {
                var RpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                try
                {
                    RpcClient.MakeRequest(Evritra.VantageService.Utilities.SerializeUtil.SerializeUtil.ToJson(request));
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn("metric warning: " + ex.Message);
                }
            });
        }

    }
}
