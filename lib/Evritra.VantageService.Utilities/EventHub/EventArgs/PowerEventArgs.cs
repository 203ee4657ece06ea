using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class PowerEventArgs : Serialization<PowerEventArgs>
    {
        [Newtonsoft.Json.JsonProperty("trigger")]
        public PowerTrigger Trigger { get; set; }
    }
}
