using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Tvt.Util
{
    /// <summary>
    /// XML (de)serialization of the engine's and the addin's data files, through XmlSerializer.
    /// </summary>
    public static class Serializer
    {
        public static string Serialize<T>(T value)
        {
            if (value == null)
            {
                return null;
            }
            var serializer = new XmlSerializer(value.GetType());
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    serializer.Serialize(writer, value);
                }
                return new UTF8Encoding(false).GetString(stream.ToArray());
            }
        }

        public static T Deserialize<T>(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return default(T);
            }
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
