using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class ScheduleEventArgs : Serialization<ScheduleEventArgs>
    {
        [JsonProperty("taskName")]
        public string TaskName { get; set; }
    }
}
