using System;
using System.Xml;
using System.Xml.Schema;

namespace Tvt.XmlPackageProcessor
{
    /// <summary>Checks an XML file against its schema before it is read.</summary>
    public static class PackageProcessor
    {
        /// <summary>True when the file is valid against the schema at <paramref name="xsdPath"/>; false for any
        /// validation error, or a missing or unreadable file or schema.</summary>
        public static bool ValidateDescriptor(string xmlPath, string xsdPath)
        {
            try
            {
                var settings = new XmlReaderSettings { ValidationType = ValidationType.Schema, DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                settings.Schemas.Add(null, xsdPath);
                using (var reader = XmlReader.Create(xmlPath, settings))
                {
                    while (reader.Read())
                    {
                    }
                }

                return true;
            }
            catch (Exception e) when (e is XmlException || e is XmlSchemaException || e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
