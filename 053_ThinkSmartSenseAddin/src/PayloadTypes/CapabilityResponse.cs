/*
 * Response payload holding a list of key/value capability pairs, serialized with Newtonsoft.Json
 * under the names CapabilityList, key and value. A new Capability starts with an empty key and the
 * value "False".
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ThinkSmartSenseAddin.PayloadTypes
{
	public class CapabilityResponse : Serialization<CapabilityResponse>
    {
		[JsonProperty("CapabilityList")]
		public List<Capability> CapabilityList { get; set; }

		public CapabilityResponse()
        {
			CapabilityList = new List<Capability>();
        }
    }

	public class Capability
    {
		[JsonProperty("key")]
		public string Key { get; set; }
		[JsonProperty("value")]
		public string Value { get; set; }

		public Capability()
        {
			Key = string.Empty;
			Value = false.ToString();
        }
    }
}
