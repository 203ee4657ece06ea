/*
 * Request carrying a single sampling interval in milliseconds under the JSON key intervalMs,
 * converted with Json.NET; ToString and ToJson match.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class SystemPerformanceMonitorRequest
    {
        /// <summary>
        /// Zero when the key is missing; no range check happens here.
        /// </summary>
        [JsonProperty("intervalMs")]
        public int IntervalMs { get; set; }

        public static SystemPerformanceMonitorRequest FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<SystemPerformanceMonitorRequest>(jsonPayload);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
