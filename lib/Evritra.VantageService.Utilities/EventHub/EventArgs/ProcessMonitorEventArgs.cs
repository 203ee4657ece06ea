using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    /// <summary>
    /// A watched process started or ended.
    /// </summary>
    public enum ProcMonitorTrigger
    {
        Arrival,
        Exit,
        // Other names of a process's exit.
        ProcessExit = Exit,
        Removal = Exit
    }

    public class ProcessMonitorEventArgs : Serialization<ProcessMonitorEventArgs>
    {
        [JsonProperty("trigger")]
        public ProcMonitorTrigger Trigger { get; set; }
        [JsonProperty("processFullPath")]
        public string ProcessFullPath { get; set; }

        /// <summary>
        /// The package family name of a packaged app's process.
        /// </summary>
        [JsonProperty("appxPfn")]
        public string AppxPfn { get; set; }
    }
}
