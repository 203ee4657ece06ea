using System;
using System.Globalization;
using System.Reflection;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using GarneVel;
using Newtonsoft.Json.Linq;

namespace ObnoRo.Features.Metrics.Helper
{
    /// <summary>
    /// Builds a metrics event of the widget host and hands it to the service's telemetry (Vantage.Telemetry LogEvent).
    /// </summary>
    public static class MetricsUtil
    {
        public static JObject CreateMetricsEvent(string eventName, JObject eventData)
        {
            return new JObject
            {
                ["AppKey"] = "baiyingwidget",
                ["AppName"] = "ObnoRo",
                ["AppVersion"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                ["EventName"] = eventName,
                ["EData"] = eventData?.ToString(Newtonsoft.Json.Formatting.None),
                ["EventDate"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
            };
        }

        public static void SendMetrics(JObject metricsEvent)
        {
            try
            {
                var request = new Request { Contract = "Vantage.Telemetry", Command = "LogEvent", ClientId = "baiyingwidget", Payload = metricsEvent.ToString() };
                var response = Response.FromJson(new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D").MakeRequest(request.ToJson()));
                LogUtil.Logger.Info($"SendMetrics {metricsEvent["EventName"]}: {response?.ErrorCode}");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("SendMetrics failed: " + ex.Message);
            }
        }
    }
}
