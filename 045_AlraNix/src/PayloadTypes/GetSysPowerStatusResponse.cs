/*
 * Sealed serializable power reading made of a byte battery flag, an integer percentage and a
 * remaining time stored as a double, each under a JSON name equal to its property name.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace AlraNix.PayloadTypes
{
    public sealed class GetSysPowerStatusResponse :Serialization<GetSysPowerStatusResponse>
    {
        [JsonProperty("BatteryFlag")]
        public byte BatteryFlag { get; set; }
        [JsonProperty("Percentage")]
        public int Percentage { get; set; }
        [JsonProperty("RemainingTime")]
        public double RemainingTime { get; set; }
    }
}
