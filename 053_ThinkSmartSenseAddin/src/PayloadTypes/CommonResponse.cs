/*
 * Response payload whose Value property is serialized under the JSON name ErrorCode.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace ThinkSmartSenseAddin.PayloadTypes
{
    public class CommonResponse : Serialization<CommonResponse>
    {
        [JsonProperty("ErrorCode")]
        public string Value { get; set; }
    }
}
