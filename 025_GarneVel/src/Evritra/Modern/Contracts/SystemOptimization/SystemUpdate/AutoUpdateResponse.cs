/*
 * Carries the reply to an auto-update call: one Status text field, written as JSON "status" or as
 * the XML element Status, which starts out empty rather than null.
 */
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "AutoUpdateResponse", Namespace = null)]
    public sealed class AutoUpdateResponse : Serialization<AutoUpdateResponse>
    {
        [JsonProperty("status")]
        [XmlElement(ElementName = "Status")]
        public string Status { get; set; }

        public AutoUpdateResponse()
        {
            Status = string.Empty;
        }
    }
}
