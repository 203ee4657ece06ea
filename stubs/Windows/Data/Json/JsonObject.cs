// Stand-in for WinRT Windows.Data.Json (over Newtonsoft): a JSON object, a dictionary of its values by name.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Windows.Data.Json
{
    public sealed class JsonObject : Dictionary<string, IJsonValue>
    {
        public static JsonObject Parse(string input)
        {
            if (!(JsonValue.ParseToken(input) is JObject o))
                throw new ArgumentException("The JSON text is not an object");
            var result = new JsonObject();
            foreach (var p in o.Properties())
                result[p.Name] = new JsonValue(p.Value);
            return result;
        }
    }
}
