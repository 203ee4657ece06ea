using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    /// <summary>
    /// A watched registry value that changed: its key (full path with the hive's name), name, and old and new data as text.
    /// </summary>
    public class RegistryChangeEventArgs : Serialization<RegistryChangeEventArgs>
    {
        [JsonProperty("keyPath")]
        public string KeyPath { get; set; }
        [JsonProperty("valueName")]
        public string ValueName { get; set; }
        [JsonProperty("oldValue")]
        public string OldValue { get; set; }
        [JsonProperty("newValue")]
        public string NewValue { get; set; }
    }
}
