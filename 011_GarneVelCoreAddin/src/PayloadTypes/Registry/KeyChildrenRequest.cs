/*
 * Request listing registry keys by location, with each entry a KeyList under the JSON key keyList.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.Registry
{
    public sealed class KeyChildrenRequest : Serialization<KeyChildrenRequest>
    {
        [JsonProperty("keyList")] public KeyList[] KeyList { get; set; }
    }
}
