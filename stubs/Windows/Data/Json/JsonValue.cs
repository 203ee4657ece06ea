// Stand-in for WinRT Windows.Data.Json (over Newtonsoft): a JSON value; a Get of the wrong kind throws, as WinRT does.
// Objects and arrays read from text become JsonObject/JsonArray.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Windows.Data.Json
{
    public sealed class JsonValue : IJsonValue
    {
        private readonly JToken _token;

        private JsonValue(JToken token)
        {
            _token = token;
        }

        public JsonValueType ValueType => KindOf(_token);

        public static JsonValue CreateStringValue(string input) => new JsonValue(new JValue(input));

        public static JsonValue CreateNumberValue(double input) => new JsonValue(new JValue(input));

        public static JsonValue CreateBooleanValue(bool input) => new JsonValue(new JValue(input));

        public static JsonValue CreateNullValue() => new JsonValue(JValue.CreateNull());

        public static JsonValue Parse(string input) => new JsonValue(ParseToken(input));

        public static bool TryParse(string input, out JsonValue result)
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

        public string GetString() => ValueType == JsonValueType.String ? (string)_token : throw WrongKind();

        public double GetNumber() => ValueType == JsonValueType.Number ? (double)_token : throw WrongKind();

        public bool GetBoolean() => ValueType == JsonValueType.Boolean ? (bool)_token : throw WrongKind();

        public JsonArray GetArray() => _token is JArray a ? JsonArray.From(a) : throw WrongKind();

        public JsonObject GetObject() => _token is JObject o ? JsonObject.From(o) : throw WrongKind();

        public string Stringify() => _token.ToString(Formatting.None);

        public override string ToString() => Stringify();

        private Exception WrongKind() => new InvalidOperationException("The JSON value is of type " + ValueType);

        internal static JsonValueType KindOf(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Boolean: return JsonValueType.Boolean;
                case JTokenType.Integer:
                case JTokenType.Float: return JsonValueType.Number;
                case JTokenType.Array: return JsonValueType.Array;
                case JTokenType.Object: return JsonValueType.Object;
                case JTokenType.Null:
                case JTokenType.Undefined: return JsonValueType.Null;
                default: return JsonValueType.String;
            }
        }

        /// <summary>The WinRT value for a Newtonsoft token (objects and arrays become JsonObject/JsonArray).</summary>
        internal static IJsonValue From(JToken token)
        {
            switch (token)
            {
                case JObject o: return JsonObject.From(o);
                case JArray a: return JsonArray.From(a);
                default: return new JsonValue(token);
            }
        }

        internal static JToken ToToken(IJsonValue value) => value == null ? JValue.CreateNull() : ParseToken(value.Stringify());

        /// <summary>JSON text as a token, strings kept as written (no dates read out of them).</summary>
        internal static JToken ParseToken(string text)
        {
            using (var reader = new JsonTextReader(new global::System.IO.StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                var token = JToken.ReadFrom(reader);
                if (reader.Read())
                    throw new JsonReaderException("Unexpected text after the JSON value");
                return token;
            }
        }
    }
}
