using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Tvt.Mapping
{
    /// <summary>
    /// Maps the user's Windows language code (Control Panel\International sLanguage, such as ENU or DEU) to the
    /// language of the engine's texts. The mapping file (Language elements with Code and LPS attributes) is read
    /// when present; every code it lacks comes from this machine's cultures.
    /// </summary>
    public class MappingParser
    {
        public Dictionary<string, Language> Languages { get; } = new Dictionary<string, Language>(StringComparer.OrdinalIgnoreCase);

        public MappingParser(string path)
        {
            foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                string code = culture.ThreeLetterWindowsLanguageName;
                if (!string.IsNullOrEmpty(code) && !Languages.ContainsKey(code))
                {
                    Languages[code] = new Language { Code = code, LPS = culture.TwoLetterISOLanguageName };
                }
            }
            if (File.Exists(path))
            {
                foreach (var element in XDocument.Load(path).Descendants("Language"))
                {
                    string code = (string)element.Attribute("Code");
                    if (!string.IsNullOrEmpty(code))
                    {
                        Languages[code] = new Language { Code = code, LPS = (string)element.Attribute("LPS") };
                    }
                }
            }
        }
    }
}
