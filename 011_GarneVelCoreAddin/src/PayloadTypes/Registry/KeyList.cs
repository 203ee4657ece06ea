/*
 * Pairs a registry location string with an array of KeyChild entries for that location.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.Registry
{
    public sealed class KeyList
    {
        [JsonProperty("location")] public string Location { get; set; }
        [JsonProperty("keyChildren")] public KeyChild[] KeyChildren { get; set; }
    }
}
