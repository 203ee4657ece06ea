using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    /// <summary>
    /// A single value as a JSON payload: {"result": value}.
    /// </summary>
    public class ValueWrapper<T> : Serialization<ValueWrapper<T>>
    {
        public ValueWrapper(T value)
        {
            Result = value;
        }

        [JsonProperty("result")]
        public T Result { get; set; }
    }
}
