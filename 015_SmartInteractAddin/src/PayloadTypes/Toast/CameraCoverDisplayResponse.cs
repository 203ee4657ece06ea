/*
 * A serializable record of a display count and a last-display time. The time stays a string, so
 * its format is whatever the sender wrote.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace SmartInteractAddin.PayloadTypes.Toast
{
    public class CameraCoverDisplayResponse : Serialization<CameraCoverDisplayResponse>
    {
        [JsonProperty(PropertyName = "displayTimes")]
        public int DisplayTimes { get; set; }

        [JsonProperty(PropertyName = "lastDisplayTime")]
        public string LastDisplayTime { get; set; }
    }
}
