using Common.Utils;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;

namespace Common.MetricsUploader
{
    /// <summary>
    /// Get-MetricsSettings: whether the logged-on user's metrics are collected, and the settings the addin
    /// stores and uploads with.
    /// </summary>
    public class MetricsSettingsBroker
    {
        public Response GetMetricsSettings()
        {
            var context = Ioc.AddinContext;
            return new Response
            {
                Payload = JsonConvert.SerializeObject(new
                {
                    MetricEnabled = context.IsMetricEnabled(context.LogonUserId),
                    context.AppWhiteList,
                    context.AppWhiteListForEnforcedApi,
                    context.PackageSize,
                    context.PackagesPerUpload,
                    context.TransmissionInterval,
                    context.DataRemainTime,
                }),
            };
        }
    }
}
