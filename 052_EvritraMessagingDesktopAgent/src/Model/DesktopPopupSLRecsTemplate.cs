/*
 * Receives the XML popup template for the SLRecs view: a title bar text and two Page elements,
 * each mapped by XmlSerializer from the element of the same name.
 */
using System.Xml.Serialization;

namespace Evritra.Messaging.Desktop.Agent.Model
{
    /// <summary>
    /// Class to keep parsed SLRecs popup template
    /// </summary>
    public sealed class DesktopPopupSLRecsTemplate
    {
        [XmlElement(ElementName = "TitleBar")]
        public string TitleBar { get; set; }

        [XmlElement(ElementName = "PageOne")]
        public Page PageOne { get; set; }

        [XmlElement(ElementName = "PageTwo")]
        public Page PageTwo { get; set; }
    }
}
