/*
 * Response with the same keyList shape as the request, made of KeyList entries.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.Registry
{
    public sealed class KeyChildrenResponse : Serialization<KeyChildrenResponse>
    {
        [JsonProperty("keyList")] public KeyList[] KeyList { get; set; }
    }
}
