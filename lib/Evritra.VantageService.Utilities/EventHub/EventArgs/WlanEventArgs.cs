using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class WlanEventArgs : Serialization<WlanEventArgs>
    {
        [Newtonsoft.Json.JsonProperty("trigger")]
        public WlanEventTrigger Trigger { get; set; }
    }
}
