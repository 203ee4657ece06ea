/*
 * Pairs a GPU name with a utilization figure and converts to and from JSON with Json.NET; ToString
 * equals ToJson.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class Gpu
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        
        /// <summary>
        /// Unlike SystemPerformanceMetrics.GpuUtilization, this value is stored without rounding.
        /// </summary>
        [JsonProperty("utilization")]
        public double Utilization { get; set; }

        public static Gpu FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<Gpu>(jsonPayload);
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
