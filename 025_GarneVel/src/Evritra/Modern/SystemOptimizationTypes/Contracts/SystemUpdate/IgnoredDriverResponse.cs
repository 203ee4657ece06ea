/*
 * Reports the result of an ignored-driver call as a numeric status, which is 0 until set, plus
 * error text that starts empty. Its XML element names are lowercase: status and errorInfo.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate
{
    [XmlRoot(ElementName = "IgnoredDriverResponse", Namespace = null)]
    public sealed class IgnoredDriverResponse : Serialization<IgnoredDriverResponse>
    {
        [JsonProperty("status")]
        [XmlElement("status")]
        public int Status { get; set; }

        [JsonProperty("errorInfo")]
        [XmlElement("errorInfo")]
        public string ErrorInfo { get; set; } = string.Empty;
    }
}
