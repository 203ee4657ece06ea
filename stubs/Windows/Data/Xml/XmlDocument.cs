// Stand-in for WinRT Windows.Data.Xml.Dom: an XML document (a toast's content), over global::System.Xml.
namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        private readonly global::System.Xml.XmlDocument _document = new global::System.Xml.XmlDocument();

        public void LoadXml(string xml) => _document.LoadXml(xml);

        public string GetXml() => _document.OuterXml;
    }
}
