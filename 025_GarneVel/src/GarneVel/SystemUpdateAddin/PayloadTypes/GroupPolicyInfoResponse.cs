/*
 * Group policy status reply that serializes as JSON, or as XML elements under a
 * GroupPolicyInfoResponse root. Both values are kept as strings and are not parsed.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace GarneVel.SystemUpdateAddin.PayloadTypes
{
    [XmlRoot("GroupPolicyInfoResponse", Namespace = null)]
    public sealed class GroupPolicyInfoResponse : Serialization<GroupPolicyInfoResponse>
    {
        [JsonProperty("status")]
        [XmlElement(ElementName = "Status")]
        public string Status { get; set; }
        [JsonProperty("isAutoUpdateControlByGP")]

        [XmlElement(ElementName = "IsAutoUpdateControlByGP")]
        public string IsAutoUpdateControlByGP { get; set; }
    }
}
