/*
 * Dock details that serialize under camel-case JSON keys and as Pascal-case XML attributes, so the
 * same object can be read or written in either format.
 */
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.SystemUpdateAddin.PayloadTypes
{
    public class DockInfoResponse : Serialization<DockInfoResponse>
    {
        [JsonProperty("productName")]
        [XmlAttribute(AttributeName = "ProductName")]
        public string ProductName { get; set; }

        [JsonProperty("machineType")]
        [XmlAttribute(AttributeName = "MachineType")]
        public string MachineType { get; set; }

        [JsonProperty("firmwareVersion")]
        [XmlAttribute(AttributeName = "FirmwareVersion")]
        public string FirmwareVersion { get; set; }
    }
}
