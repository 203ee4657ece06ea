/*
 * Identifies a device by name, device id and product id, mapped to camelCase JSON keys and
 * converted with Json.NET; ToString and ToJson return the same serialized text.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class DeviceSpecInfo
    {
        [JsonProperty("deviceName")]
        public string DeviceName { get; set; }

        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("productId")]
        public string ProductId { get; set; }

        /// <summary>
        /// Absent keys leave their properties null.
        /// </summary>
        public static DeviceSpecInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<DeviceSpecInfo>(jsonPayload);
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
