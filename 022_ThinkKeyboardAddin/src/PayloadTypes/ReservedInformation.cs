using System.Xml.Serialization;

namespace ThinkKeyboardAddin.PayloadTypes
{
    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "ReserveInformation", Namespace = null)]
    public sealed class ReservedInformation
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "GUID", Namespace = null)]
        public string GUID { get; set; }
    }
}
