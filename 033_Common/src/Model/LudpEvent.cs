using System.Collections.Generic;
using Newtonsoft.Json;

namespace Common.Model
{
    /// <summary>
    /// One LUDP package as the telemetry server takes it: the app, the device, the user, and the events
    /// (a_*, d_*, u_* and e_* fields).
    /// </summary>
    public class LudpEvent
    {
        [JsonProperty("sdk_ver")]
        public string SdkVersion { get; set; }

        [JsonProperty("app_info")]
        public Dictionary<string, string> AInfo { get; set; }

        [JsonProperty("device_info")]
        public Dictionary<string, string> DInfo { get; set; }

        [JsonProperty("user_info")]
        public Dictionary<string, string> UInfo { get; set; }

        [JsonProperty("events")]
        public List<Dictionary<string, object>> Events { get; set; }
    }
}
