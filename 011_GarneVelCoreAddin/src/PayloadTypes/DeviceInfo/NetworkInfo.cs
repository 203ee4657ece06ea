/*
 * Describes one network connection: its name, whether it is WLAN, security and connectivity
 * strings, signal bars, category, link speed and transfer rates. It converts through Json.NET, and
 * ToString and ToJson return identical text.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class NetworkInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("isWlan")]
        public bool IsWlan { get; set; }

        [JsonProperty("authenticationType")]
        public string AuthenticationType { get; set; }
        
        [JsonProperty("encryptionType")]
        public string EncryptionType { get; set; }
        
        [JsonProperty("connectivityLevel")]
        public string ConnectivityLevel { get; set; }
        
        /// <summary>
        /// Nullable, so a missing reading serializes as null instead of 0.
        /// </summary>
        [JsonProperty("signalBars")]
        public byte? SignalBars { get; set; }

        [JsonProperty("category")] 
        public string Category { get; set; }

        [JsonProperty("speed")]
        public long Speed { get; set; }

        /// <summary>
        /// Keyed as Bps, unlike the KBps keys of NetworkAdapterInfo, so code moving values between
        /// the two types must account for the unit.
        /// </summary>
        [JsonProperty("downloadSpeedBps")]
        public double DownloadSpeed { get; set; }

        [JsonProperty("uploadSpeedBps")]
        public double UploadSpeed { get; set; }

        public static NetworkInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<NetworkInfo>(jsonPayload);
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
