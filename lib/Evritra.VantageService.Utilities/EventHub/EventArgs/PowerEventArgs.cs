using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class PowerEventArgs : Serialization<PowerEventArgs>
    {
        [JsonProperty("trigger")]
        public PowerTrigger Trigger { get; set; }
    }
}
