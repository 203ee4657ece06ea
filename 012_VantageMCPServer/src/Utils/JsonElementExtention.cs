/*
 * Extension helpers on System.Text.Json elements that return empty defaults instead of throwing
 * for missing properties, plus shorthand checks of an element's value kind.
 */
using System;
using System.Text.Json;

namespace VantageMCPServer.Utils
{
    public static class JsonElementExtention
    {
        /// <summary>
        /// Null or undefined elements and missing properties give an empty string. An array or
        /// other non-object element still throws from TryGetProperty, and a non-string property
        /// value throws from GetString.
        /// </summary>
        public static string SafeGetString(this JsonElement jsonEle, string propertyName)
        {
            if (jsonEle.ValueKind == JsonValueKind.Null ||
                jsonEle.ValueKind == JsonValueKind.Undefined)
            {
                return string.Empty;
            }

            if (jsonEle.TryGetProperty(propertyName, out var value))
            {
                return value.GetString()??string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Falls back to a newly parsed empty object, so chained lookups such as
        /// a.SafeGetProperty("x").SafeGetString("y") return empty instead of throwing.
        /// </summary>
        public static JsonElement SafeGetProperty(this JsonElement jsonEle, string propertyName)
        {
            if(jsonEle.ValueKind == JsonValueKind.Null ||
                jsonEle.ValueKind == JsonValueKind.Undefined)
            {
                return JsonElement.Parse("{}");
            }

            if (jsonEle.TryGetProperty(propertyName, out var value))
            {
                return value;
            }

            return JsonElement.Parse("{}");
        }

        public static string SafeToString(this JsonElement jsonEle)
        {
            try
            {
                // ToString renders JSON booleans as True or False, so they are lowered to match
                // JSON text.
                if (jsonEle.IsBoolean())
                {
                    return jsonEle.ToString().ToLower();
                }

                // Strings come back unquoted, objects and arrays as raw JSON.
                return jsonEle.ToString();

            }
            catch
            {
                return string.Empty;
            }
        }


        public static bool IsArray(this JsonElement jsonEle)
        {
            return jsonEle.ValueKind == JsonValueKind.Array;
        }

        public static bool IsObject(this JsonElement jsonEle)
        {
            return jsonEle.ValueKind == JsonValueKind.Object;
        }

        public static bool IsString(this JsonElement jsonEle)
        {
            return jsonEle.ValueKind == JsonValueKind.String;
        }

        public static bool IsNumber(this JsonElement jsonEle)
        {
            return jsonEle.ValueKind == JsonValueKind.Number;
        }

        public static bool IsBoolean(this JsonElement jsonEle)
        {
            // True and False are separate value kinds, so both are checked.
            return jsonEle.ValueKind == JsonValueKind.True || jsonEle.ValueKind == JsonValueKind.False;
        }

        public static bool IsNull(this JsonElement jsonEle)
        {
            return jsonEle.ValueKind == JsonValueKind.Null;
        }

        public static bool IsUndefined(this JsonElement jsonEle)
        {
            return jsonEle.ValueKind == JsonValueKind.Undefined;
        }

    }
}
