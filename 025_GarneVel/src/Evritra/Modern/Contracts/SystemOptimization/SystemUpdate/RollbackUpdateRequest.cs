/*
 * Pairs the request that names a package to roll back with its reply, which reports Status and
 * ErrorInfo text. Both reply fields start empty, so a fresh reply never holds null.
 */
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "RollbackUpdateRequest", Namespace = null)]
    public sealed class RollbackUpdateRequest : Serialization<RollbackUpdateRequest>
    {
        /// <summary>
        /// No XML attribute is set here, so XmlSerializer writes this as an element named after the
        /// property, PackageId.
        /// </summary>
        [JsonProperty("packageId")]
        public string PackageId { get; set; }
    }

    [XmlRoot(ElementName = "RollbackUpdateResponse", Namespace = null)]
    public sealed class RollbackUpdateResponse : Serialization<RollbackUpdateResponse>
    {
        [JsonProperty("status")]
        [XmlElement(ElementName = "Status")]
        public string Status { get; set; }

        [JsonProperty("errorInfo")]
        [XmlElement(ElementName = "ErrorInfo")]
        public string ErrorInfo { get; set; }

        public RollbackUpdateResponse()
        {
            Status = string.Empty;
            ErrorInfo = string.Empty;
        }
    }
}
