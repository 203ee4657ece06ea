using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace GarneVel.CleanYourDevice.Utilities
{
    /// <summary>
    /// Reads a language file: &lt;Language&gt;&lt;String Name="key"&gt;text&lt;/String&gt;...&lt;/Language&gt;.
    /// </summary>
    public static class LanguageParser
    {
        public static Dictionary<string, string> ParseLanguageXML(Stream stream)
        {
            var texts = new Dictionary<string, string>();
            foreach (var text in XDocument.Load(stream).Root.Elements("String"))
            {
                texts[(string)text.Attribute("Name")] = text.Value;
            }
            return texts;
        }
    }
}
