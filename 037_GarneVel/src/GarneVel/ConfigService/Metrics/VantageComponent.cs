/*
 * A name and version pair with lowercase JSON keys; LogComponentsInfo sends an array of these as
 * its components.
 */
using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.ConfigService.Metrics
{
    public class VantageComponent : Serialization<VantageComponent>
    {

        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
