/*
 * JSON wrapper whose only "result" value is typed as object, so any JSON shape can be read into
 * it.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace VelleDex.DevFilter
{
    public class DevFilterResponse : Serialization<DevFilterResponse>
    {
        [JsonProperty("result")]
        public object Result { get; set; }
    }

}
