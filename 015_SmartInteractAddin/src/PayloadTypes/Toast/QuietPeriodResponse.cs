/*
 * Single flag telling whether a quiet period is in effect; when the field is missing, it
 * deserializes as false.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace SmartInteractAddin.PayloadTypes.Toast
{
    public class QuietPeriodResponse : Serialization<QuietPeriodResponse>
    {
        [JsonProperty(PropertyName = "isQuietPeriod")]
        public bool IsQuietPeriod { get; set; }
    }
}
