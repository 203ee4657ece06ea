/*
 * Describes the processor with four string fields and converts to and from JSON with Json.NET;
 * ToString and ToJson give identical JSON.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class CpuInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("vendor")]
        public string Vendor { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("addressWidth")]
        public string AddressWidth { get; set; }

        /// <summary>
        /// Properties whose keys are absent from the payload stay null after deserializing.
        /// </summary>
        public static CpuInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<CpuInfo>(jsonPayload);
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
