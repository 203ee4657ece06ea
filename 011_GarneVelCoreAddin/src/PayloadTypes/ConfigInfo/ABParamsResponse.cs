/*
 * Holds only a device id, read from and written to the short JSON key d_id.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.ConfigInfo
{
    [JsonObject]
    public sealed class ABParamsResponse : Serialization<ABParamsResponse>
    {
        [JsonProperty("d_id")]
        public string DeviceId { get; set; }
    }
}
