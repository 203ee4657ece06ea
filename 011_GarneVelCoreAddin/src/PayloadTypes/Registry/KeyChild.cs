/*
 * One registry entry under a key: its kind, name and value, with the value carried as a string.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.Registry
{
    public sealed class KeyChild
    {
        [JsonProperty("type")] public RegistryKind Type { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
    }
}
