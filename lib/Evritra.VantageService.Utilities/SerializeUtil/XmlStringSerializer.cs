using System.IO;
using System.Xml.Serialization;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    /// <summary>
    /// An object as XML text, through XmlSerializer.
    /// </summary>
    public static class XmlStringSerializer
    {
        public static string Serialize(object value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}
