// Stand-in for WinRT Windows.Data.Xml.Dom: an XML document (a toast's content), over System.Xml.
namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        private readonly System.Xml.XmlDocument _document = new System.Xml.XmlDocument();

        public void LoadXml(string xml) => _document.LoadXml(xml);

        public string GetXml() => _document.OuterXml;
    }
}
