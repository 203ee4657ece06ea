/*
 * Defines the payload shape the responders serialize: a CapabilityResponse wraps a CapabilityList
 * whose Items are string key/value pairs, written as
 * {"CapabilityList":{"Items":[{"key":...,"value":...}]}}.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DolbyAccessAddin.PayloadTypes
{
    public class CapabilityResponse : Serialization<CapabilityResponse>
    {
        [JsonProperty("CapabilityList")]
        public CapabilityList List { get; set; }
    }

    public class CapabilityList
    {
        /// <summary>
        /// Items starts empty so callers can Add to it without checking for null.
        /// </summary>
        public CapabilityList()
        {
            Items = new List<Capability>();
        }
        [JsonProperty("Items")]
        public List<Capability> Items { get; set; }
    }

    public class Capability
    {
        [JsonProperty("key")]
        public string Key
        {
            get;set;
        }
        [JsonProperty("value")]
        public string Value
        {
            get;set;
        }
    }
}
