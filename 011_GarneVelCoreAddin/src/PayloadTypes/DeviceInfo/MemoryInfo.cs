/*
 * Describes one memory module by type, size in bytes and serial number, and converts to and from
 * JSON with Json.NET, with identical ToString and ToJson output.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class MemoryInfo
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// A long, so sizes above 2 GiB fit without overflow.
        /// </summary>
        [JsonProperty("sizeInBytes")]
        public long SizeInBytes { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        public static MemoryInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<MemoryInfo>(jsonPayload);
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
