using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    public static class JsonUtil
    {
        /// <summary>
        /// The JSON text indented for a log; text that is not JSON is returned as it is.
        /// </summary>
        public static string Prettify(string json)
        {
            try
            {
                return string.IsNullOrEmpty(json) ? json : JToken.Parse(json).ToString(Formatting.Indented);
            }
            catch (Exception)
            {
                return json;
            }
        }

        /// <summary>Whether the text parses as JSON.</summary>
        public static bool IsJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            try
            {
                JToken.Parse(text);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }
    }
}
