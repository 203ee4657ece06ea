/*
 * Payload that InteractivePipeClient writes as one JSON line per message and InteractivePipeServer
 * passes on as a raw string. The JsonProperty attributes set the key names on the wire, such as
 * FIN and addins.
 */
using System.Collections.Generic;
using GarneVel.ConfigService.ConfigService.Entity;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.ConfigService.InteractivePipe
{
    public class PipeMessage : Serialization<PipeMessage>
    {
        [JsonProperty("FIN")] public string Fin { get; set; }
        [JsonProperty("addin")] public string Addin { get; set; }
        [JsonProperty("addins")] public HashSet<string> ApplicableAddins { get; set; }
        [JsonProperty("service")] public string ServiceUpdate { get; set; }
        [JsonProperty("cloudConfig")] public VantageServiceCloudConfig CloudConfig { get; set; }
    }
}
