/*
 * Top-level response payload carrying an optional reservation GUID and an error code, serialized
 * as both JSON and XML. XML stores the code as its enum name in ErrorCodeDoNotUse, while JSON
 * exposes the integer ErrorCode. The ErrorCode accessors translate between the two forms.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace ThinkKeyboardAddin.PayloadTypes
{
    /// <summary>
    /// The root element name is fixed to CommonResponse so the XML tag does not depend on the class
    /// name.
    /// </summary>
    [XmlRoot(ElementName = "CommonResponse", Namespace = null)]
    public sealed class CommonResponse : Serialization<CommonResponse>
    {
        /// <summary>
        /// ReservedInformation field for response.
        /// </summary>
        [JsonProperty("reservedInformation")]
        [XmlElement("ReservedInformation")]
        public ReservedInformation ReservedInformation { get; set; }

        #region ErrorCode

        /// <summary>
        /// Do not use, for XML seriailze/deseriailze only
        /// </summary>
        [JsonIgnore]
        [XmlElement(ElementName = "ErrorCode")]
        public string ErrorCodeDoNotUse { get; set; }

        /// <summary>
        /// Use this method to get/set the value
        /// </summary>
        [JsonProperty("errorCode")]
        [XmlIgnore]
        public int? ErrorCode
        {
            // The stored text is matched against four ErrorCodeType names using case-sensitive
            // Equals. For example, "NoCapability" returns (int)ErrorCodeType.NoCapability, while
            // "nocapability" or any other text returns null, the same result as a missing element.
            get
            {
                if (this.ErrorCodeDoNotUse == null)
                {
                    return null;
                }

                if (this.ErrorCodeDoNotUse.Equals(ErrorCodeType.Success.ToString()))
                {
                    return (int)ErrorCodeType.Success;
                }

                if (this.ErrorCodeDoNotUse.Equals(ErrorCodeType.NoCapability.ToString()))
                {
                    return (int)ErrorCodeType.NoCapability;
                }

                if (this.ErrorCodeDoNotUse.Equals(ErrorCodeType.InvalidOption.ToString()))
                {
                    return (int)ErrorCodeType.InvalidOption;
                }

                if (this.ErrorCodeDoNotUse.Equals(ErrorCodeType.Unknown.ToString()))
                {
                    return (int)ErrorCodeType.Unknown;
                }

                return null;
            }
            // For the four known codes this writes the enum name; any other integer stores null,
            // so an unknown code is dropped from the XML instead of being written as a number.
            set
            {
                // Null clears the stored text, so no ErrorCode element is written on XML output.
                if (!value.HasValue)
                {
                    this.ErrorCodeDoNotUse = null;
                    return;
                }

                if (value == (int)ErrorCodeType.Success)
                {
                    this.ErrorCodeDoNotUse = ErrorCodeType.Success.ToString();
                }
                else if (value == (int)ErrorCodeType.NoCapability)
                {
                    this.ErrorCodeDoNotUse = ErrorCodeType.NoCapability.ToString();
                }
                else if (value == (int)ErrorCodeType.InvalidOption)
                {
                    this.ErrorCodeDoNotUse = ErrorCodeType.InvalidOption.ToString();
                }
                else if (value == (int)ErrorCodeType.Unknown)
                {
                    this.ErrorCodeDoNotUse = ErrorCodeType.Unknown.ToString();
                }
                else
                {
                    this.ErrorCodeDoNotUse = null;
                }
            }
        }

        #endregion
    }
}
