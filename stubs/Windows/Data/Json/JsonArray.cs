// Stand-in for WinRT Windows.Data.Json (over Newtonsoft): a JSON array, a list of its values.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Windows.Data.Json
{
    public sealed class JsonArray : List<IJsonValue>, IJsonValue
    {
        public JsonValueType ValueType => JsonValueType.Array;

        public static JsonArray Parse(string input) => JsonValue.ParseToken(input) is JArray a ? From(a)
            : throw new ArgumentException("The JSON text is not an array");

        public static bool TryParse(string input, out JsonArray result)
        {
            try
            {
                result = Parse(input);
                return true;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
        }

        internal static JsonArray From(JArray a)
        {
            var result = new JsonArray();
            result.AddRange(a.Select(JsonValue.From));
            return result;
        }

        public string GetStringAt(uint index) => this[(int)index].GetString();

        public double GetNumberAt(uint index) => this[(int)index].GetNumber();

        public bool GetBooleanAt(uint index) => this[(int)index].GetBoolean();

        public JsonObject GetObjectAt(uint index) => this[(int)index].GetObject();

        public JsonArray GetArrayAt(uint index) => this[(int)index].GetArray();

        public string GetString() => throw new InvalidOperationException("The JSON value is an array");

        public double GetNumber() => throw new InvalidOperationException("The JSON value is an array");

        public bool GetBoolean() => throw new InvalidOperationException("The JSON value is an array");

        public JsonArray GetArray() => this;

        public JsonObject GetObject() => throw new InvalidOperationException("The JSON value is an array");

        public string Stringify() => new JArray(this.Select(JsonValue.ToToken)).ToString(Formatting.None);

        public override string ToString() => Stringify();
    }
}
