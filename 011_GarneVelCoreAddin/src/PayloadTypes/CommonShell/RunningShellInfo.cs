/*
 * Describes a running shell by its app id and brand, serialized under the JSON keys appId and
 * brand.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.CommonShell
{
    public sealed class RunningShellInfo : Serialization<RunningShellInfo>
    {
        [JsonProperty("appId")]
        public string AppId { get; set; }

        [JsonProperty("brand")]
        public string Brand { get; set; }
    }
}
