using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    /// <summary>
    /// Base of every payload type: JSON through Newtonsoft, XML through XmlSerializer.
    /// </summary>
    public abstract class Serialization<T>
    {
        public static T FromJson(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static T FromXml(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public string ToIntentedJson()
        {
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }

        public string ToXml()
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(GetType()).Serialize(writer, this);
                return writer.ToString();
            }
        }

        /// <summary>
        /// JSON of this object as the given type (a derived type's own members included).
        /// </summary>
        public string ToJson(System.Type type)
        {
            return JsonConvert.SerializeObject(this, type, null);
        }
    }
}
