using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class ProcessMonitorEventArgs : Serialization<ProcessMonitorEventArgs>
    {
        [Newtonsoft.Json.JsonProperty("processFullPath")]
        public string ProcessFullPath { get; set; }

        [Newtonsoft.Json.JsonProperty("trigger")]
        public ProcMonitorTrigger Trigger { get; set; }
    }
}
