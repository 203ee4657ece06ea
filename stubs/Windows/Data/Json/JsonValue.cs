// Stand-in for WinRT Windows.Data.Json (over Newtonsoft): a JSON value; a Get of the wrong kind throws, as WinRT does.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Windows.Data.Json
{
    public sealed class JsonValue : IJsonValue
    {
        private readonly JToken _token;

        internal JsonValue(JToken token)
        {
            _token = token;
        }

        public string GetString() => _token.Type == JTokenType.String ? (string)_token
            : throw new InvalidOperationException("The JSON value is of type " + _token.Type);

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
