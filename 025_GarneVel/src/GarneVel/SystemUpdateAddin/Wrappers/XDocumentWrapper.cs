using System.Xml;
using System.Xml.Linq;

namespace GarneVel.SystemUpdateAddin.Wrappers
{
    /// <summary>
    /// Passes each call to System.Xml.Linq.XDocument.
    /// </summary>
    public class XDocumentWrapper : IXDocumentWrapper
    {
        public XDocument Load(XmlReader reader)
        {
            return XDocument.Load(reader);
        }

        public XDocument Parse(string text)
        {
            return XDocument.Parse(text);
        }

        public void Save(XDocument document, string fileName)
        {
            document.Save(fileName);
        }
    }
}
