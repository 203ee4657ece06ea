/*
 * Holds one string, serialized as the XML element's text and as the JSON property ErrorCode; the
 * constructor leaves it null.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.APS
{
    public class CommonResponse
    {
        /// <summary>
        ///     Configure value
        /// </summary>
        [JsonProperty("ErrorCode")]
        [XmlText]
        public string Value { get; set; }

        /// <summary>
        ///     Common response
        /// </summary>
        public CommonResponse()
        {
        }
    }
}
