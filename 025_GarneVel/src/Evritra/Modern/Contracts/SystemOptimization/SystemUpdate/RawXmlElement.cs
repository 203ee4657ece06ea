using System.Xml;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>An XML text loaded as a document (a request the addin writes out as XML).</summary>
    public sealed class RawXmlElement
    {
        public RawXmlElement(string xml)
        {
            XmlDocument = new XmlDocument();
            XmlDocument.LoadXml(xml.Trim());
        }

        public XmlDocument XmlDocument { get; }
    }
}
