/*
 * Carries one JSON "result" value as an untyped object, so any JSON type can come back in it.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace SmartInteractAddin.PayloadTypes.Toast
{
    public class DeviceFilterResponse : Serialization<DeviceFilterResponse>
    {
        [JsonProperty("result")]
        public object Result { get; set; }
    }
}
