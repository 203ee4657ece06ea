/*
 * Returns one boolean, keyed isQuietPeriod, that states whether a quiet period is in effect.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.OOBE
{
    public class QuietPeriodResponse : Serialization<QuietPeriodResponse>
    {
        [JsonProperty("isQuietPeriod")]
        public bool IsQuietPeriod { get; set; }
    }
}
