using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Contract
{
    /// <summary>
    /// One RPC reply (final or progress).
    /// </summary>
    public class Response : Serialization<Response>
    {
        [JsonProperty("type")]
        public ResponseType Type { get; set; }

        [JsonProperty("percentage")]
        public int Percentage { get; set; }

        [JsonProperty("errorcode")]
        public int ErrorCode { get; set; }

        [JsonProperty("errordesc")]
        public string ErrorDesc { get; set; }

        [JsonProperty("payload")]
        public string Payload { get; set; }

        /// <summary>
        /// Time spent per stage (milliseconds as text), filled by the parts a request passes through.
        /// </summary>
        [JsonProperty("performance", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> PerformanceData { get; set; }

        /// <summary>
        /// The same times, as the shell's metrics name them.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string> Performance { get => PerformanceData; set => PerformanceData = value; }

        public void SetPerformanceData(string stage, string value)
        {
            if (PerformanceData == null)
            {
                PerformanceData = new Dictionary<string, string>();
            }

            PerformanceData[stage] = value;
        }
    }
}
