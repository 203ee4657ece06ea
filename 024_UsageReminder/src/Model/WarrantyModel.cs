using System.Collections.Generic;
using System.Xml.Serialization;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;

namespace UsageReminder.Model
{

    #region Warranty
    /// <summary>
    /// Root element of the warranty XML. The element names in the attributes must match the XML
    /// exactly, because XmlSerializer is case-sensitive.
    /// </summary>
    [XmlRoot("wiOutputForm")]
    public class WarrantyStatus
    {
        /// <summary>
        /// warrantyInfo object as specified in xml file
        /// </summary>
        [XmlElement("warrantyInfo", typeof(WarrantyInformation))]
        public WarrantyInformation warrantyInfo { get; set; }
    }

    /// <summary>
    /// upmaList maps the "upmaList" wrapper element, and each "upma" child becomes one
    /// ExtendedServiceAdditionInformation entry.
    /// </summary>
    [XmlRoot("warrantyInfo")]
    public class WarrantyInformation
    {
        /// <summary>
        /// serviceInfo object as specified in xml file
        /// </summary>
        [XmlElement("serviceInfo", typeof(ServiceInformation))]
        public ServiceInformation serviceInfo { get; set; }


        /// <summary>
        /// machineInfo object as specified in xml file
        /// </summary>
        [XmlElement("machineInfo", typeof(MachineInformation))]
        public MachineInformation machineInfo { get; set; }

        /// <summary>
        /// upmaInfo object as specified in xml file
        /// </summary>
        [XmlArray("upmaList")]
        [XmlArrayItem("upma", typeof(ExtendedServiceAdditionInformation))]
        public List<ExtendedServiceAdditionInformation> upmaList { get; set; }
    }

    /// <summary>
    /// All dates stay as raw strings. Parsing and validation are left to whoever reads them, so an
    /// empty or missing element arrives as null or empty.
    /// </summary>
    [XmlRoot("serviceInfo")]
    public class ServiceInformation
    {
        /// <summary>
        /// SDF
        /// </summary>
        [XmlElement("sdf")]
        public string sdf { get; set; }

        /// <summary>
        /// Warranty Start Date
        /// </summary>
        [XmlElement("warstart")]
        public string warstart { get; set; }

        /// <summary>
        ///  Warranty End Date
        /// </summary>
        [XmlElement("wed")]
        public string wed { get; set; }
    }
    #endregion Warranty

}
