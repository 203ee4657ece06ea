/*
 * Describes one partition by drive letter, total size and available size in bytes, and converts to
 * and from JSON with Json.NET, with identical ToString and ToJson output.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class Partition
    {
        /// <summary>
        /// Null when the JSON has no driveLetter key.
        /// </summary>
        [JsonProperty("driveLetter")]
        public string DriveLetter { get; set; }
        
        [JsonProperty("sizeInBytes")]
        public long SizeInBytes { get; set; }

        [JsonProperty("avaliableSize")]
        public long AvaliableSize { get; set; }

        public static Partition FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<Partition>(jsonPayload);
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
