using Newtonsoft.Json;

namespace UsageReminder.Model
{
    /// <summary>
    /// Serialization instance
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class Serialization<T>
    {
        /// <summary>
        /// Turns a Json payload into a new instance.
        /// </summary>
        /// <param name="jsonPayload"></param>
        /// <returns></returns>
        public static T FromJson(string jsonPayload)
        {
            // Returns default(T) for a null-equivalent payload such as "null". Malformed JSON
            // throws a JsonException.
            return JsonConvert.DeserializeObject<T>(jsonPayload);
        }

        /// <summary>
        /// Return the serialized data, as a Json payload.
        /// </summary>
        /// <returns></returns>
        public string ToJson()
        {
            // Serialises the runtime type, so subclass properties are included.
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Returns a indented Json, looks better when logging, but a lot more expensive than the standard
        /// </summary>
        /// <returns></returns>
        public string ToIntentedJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
