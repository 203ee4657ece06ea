using System.IO;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.Modern.CoreTypes.Utilities
{
    /// <summary>
    /// Reads an object from its XML (the plugin host's shared files and contracts) or JSON text, which it tells
    /// apart by the first character; writes JSON.
    /// </summary>
    public static class Serializer
    {
        public static T Deserialize<T>(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return default(T);
            }

            if (text.TrimStart().StartsWith("<"))
            {
                using (var reader = new StringReader(text))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }

            return JsonConvert.DeserializeObject<T>(text);
        }

        public static string Serialize(object value) => JsonConvert.SerializeObject(value);
    }
}

namespace Evritra.Modern.Utilities.Services
{
    public static class Serializer
    {
        public static T Deserialize<T>(string text) => CoreTypes.Utilities.Serializer.Deserialize<T>(text);

        public static string Serialize(object value) => CoreTypes.Utilities.Serializer.Serialize(value);
    }
}
