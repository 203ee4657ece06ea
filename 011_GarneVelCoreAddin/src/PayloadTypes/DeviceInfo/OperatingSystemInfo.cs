/*
 * Describes the operating system with SKU, name, version, bitness, geo, locale, an S mode flag and
 * two time values, serialized through Json.NET; ToString and ToJson match.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class OperatingSystemInfo
    {
        [JsonProperty("sku")]
        public string Sku { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("bitness")]
        public string Bitness { get; set; }

        /// <summary>
        /// Both time values here are plain strings, not DateTime.
        /// </summary>
        [JsonProperty("firstRunDate")]
        public string FirstRunDate { get; set; }

        [JsonProperty("geo")]
        public string Geo { get; set; }

        [JsonProperty("locale")]
        public string Locale { get; set; }

        /// <summary>
        /// The JSON key is isSmode, with a lower-case m.
        /// </summary>
        [JsonProperty("isSmode")]
        public bool IsSMode { get; set; }

        [JsonProperty("lastBootTime")]
        public string LastBootTime { get; set; }

        /// <summary>
        /// Absent keys leave the strings null and IsSMode false.
        /// </summary>
        public static OperatingSystemInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<OperatingSystemInfo>(jsonPayload);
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
