/*
 * Carries BIOS and machine identity strings as a flat JSON object and converts itself with
 * Json.NET default settings. FromJson builds an instance from text. ToString and ToJson both
 * return the same serialized JSON, so logging an instance prints its full contents, serial number
 * included.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class BiosInfo
    {
        [JsonProperty("manufacturer")]
        public string Manufacturer { get; set; }

        [JsonProperty("biosVersion")]
        public string BiosVersion { get; set; }

        [JsonProperty("biosDate")]
        public string BiosDate { get; set; }

        [JsonProperty("ecVersion")]
        public string EcVersion { get; set; }

        [JsonProperty("family")]
        public string Family { get; set; }

        [JsonProperty("sku")]
        public string Sku { get; set; }

        [JsonProperty("enclosureType")]
        public string EnclosureType { get; set; }

        [JsonProperty("mtm")]
        public string Mtm { get; set; }

        [JsonProperty("mt")]
        public string Mt { get; set; }

        [JsonProperty("brand")]
        public string Brand { get; set; }

        [JsonProperty("subBrand")]
        public string SubBrand { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Keys missing from the payload leave the matching properties null, and keys not declared
        /// here are ignored.
        /// </summary>
        public static BiosInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<BiosInfo>(jsonPayload);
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
