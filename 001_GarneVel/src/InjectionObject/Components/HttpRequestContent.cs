/*
 * Carries a request body's text, an integer unicodeEncoding and a content type, bound to
 * camel-case JSON names by Json.NET.
 */
using Newtonsoft.Json;
using System.Text;

namespace GarneVel.InjectionObject.Components
{
    internal class HttpRequestContent
    {
        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("unicodeEncoding")]
        public int UnicodeEncoding { get; set; }

        [JsonProperty("contentType")]
        public string ContentType { get; set; }
    }
}
