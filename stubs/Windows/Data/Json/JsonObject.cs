// Stand-in for WinRT Windows.Data.Json (over Newtonsoft): a JSON object, a dictionary of its values by name; nested
// objects and arrays are held as JsonObject/JsonArray, so a change made through GetObject() is the parent's.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Windows.Data.Json
{
    public sealed class JsonObject : Dictionary<string, IJsonValue>, IJsonValue
    {
        public JsonValueType ValueType => JsonValueType.Object;

        public static JsonObject Parse(string input) => JsonValue.ParseToken(input) is JObject o ? From(o)
            : throw new ArgumentException("The JSON text is not an object");

        public static bool TryParse(string input, out JsonObject result)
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

        internal static JsonObject From(JObject o)
        {
            var result = new JsonObject();
            foreach (var p in o.Properties())
                result[p.Name] = JsonValue.From(p.Value);
            return result;
        }

        public IJsonValue GetNamedValue(string name) => TryGetValue(name, out var v) ? v : throw new KeyNotFoundException(name);

        public void SetNamedValue(string name, IJsonValue value) => this[name] = value;

        public string GetNamedString(string name) => GetNamedValue(name).GetString();

        public string GetNamedString(string name, string defaultValue) => TryGetValue(name, out var v) && v.ValueType == JsonValueType.String ? v.GetString() : defaultValue;

        public double GetNamedNumber(string name) => GetNamedValue(name).GetNumber();

        public double GetNamedNumber(string name, double defaultValue) => TryGetValue(name, out var v) && v.ValueType == JsonValueType.Number ? v.GetNumber() : defaultValue;

        public bool GetNamedBoolean(string name) => GetNamedValue(name).GetBoolean();

        public bool GetNamedBoolean(string name, bool defaultValue) => TryGetValue(name, out var v) && v.ValueType == JsonValueType.Boolean ? v.GetBoolean() : defaultValue;

        public JsonObject GetNamedObject(string name) => GetNamedValue(name).GetObject();

        public JsonObject GetNamedObject(string name, JsonObject defaultValue) => TryGetValue(name, out var v) && v.ValueType == JsonValueType.Object ? v.GetObject() : defaultValue;

        public JsonArray GetNamedArray(string name) => GetNamedValue(name).GetArray();

        public JsonArray GetNamedArray(string name, JsonArray defaultValue) => TryGetValue(name, out var v) && v.ValueType == JsonValueType.Array ? v.GetArray() : defaultValue;

        public string GetString() => throw new InvalidOperationException("The JSON value is an object");

        public double GetNumber() => throw new InvalidOperationException("The JSON value is an object");

        public bool GetBoolean() => throw new InvalidOperationException("The JSON value is an object");

        public JsonArray GetArray() => throw new InvalidOperationException("The JSON value is an object");

        public JsonObject GetObject() => this;

        public string Stringify() => new JObject(this.Select(p => new JProperty(p.Key, JsonValue.ToToken(p.Value)))).ToString(Formatting.None);

        public override string ToString() => Stringify();
    }
}
