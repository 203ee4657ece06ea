using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    /// <summary>
    /// JSON of any object (types deriving Serialization&lt;T&gt; have their own ToJson).
    /// </summary>
    public static class ObjectJsonExtensions
    {
        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static string ToIntentedJson(this object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }

        public static string ToIntentedJson<T>(this T value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }
    }
}
