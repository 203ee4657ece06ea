/*
 * Wraps a single JSON "result" value as an untyped object, so any JSON type fits.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace SmartInteractAddin.PayloadTypes.Hypothesis
{
    public class DevFilterResponse : Serialization<DevFilterResponse>
    {
        [JsonProperty("result")]
        public object Result { get; set; }
    }
}
