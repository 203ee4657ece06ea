/*
 * XML root CommonResponse, holding only the error code string that SetDisplaySettings copies from
 * the core's result.
 */
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace ThinkSpectrumAddin.PayloadTypes
{
   [XmlRoot("CommonResponse", Namespace = null)]
    public sealed class CommonResponsePayload : Serialization<CommonResponsePayload>
    {
        [XmlElement("ErrorCode")]
        public string ErrorCode { get; set; }
    }
}
