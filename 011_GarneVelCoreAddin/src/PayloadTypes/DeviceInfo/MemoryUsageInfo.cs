/*
 * Reports total and available memory as two longs and converts to and from JSON with Json.NET;
 * ToString and ToJson match.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class MemoryUsageInfo
    {
        [JsonProperty("totalSizeInBytes")]
        public long TotalSizeInBytes { get; set; }
        
        /// <summary>
        /// Serialized under avaliableSize, the same key that Partition and PhysicalDisk use.
        /// </summary>
        [JsonProperty("avaliableSize")]
        public long AvaliableSize { get; set; }

        public static MemoryUsageInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<MemoryUsageInfo>(jsonPayload);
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
