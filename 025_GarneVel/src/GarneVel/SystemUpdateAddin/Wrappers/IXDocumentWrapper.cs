using System.Xml;
using System.Xml.Linq;

namespace GarneVel.SystemUpdateAddin.Wrappers
{
    /// <summary>
    /// The XDocument operations the addin uses, behind an interface.
    /// </summary>
    public interface IXDocumentWrapper
    {
        XDocument Load(XmlReader reader);

        XDocument Parse(string text);

        void Save(XDocument document, string fileName);
    }
}
