/*
 * Extracts one value from a JSON string using a dotted path with optional bracketed indexes, such
 * as "data.items[1].name". GetValue splits the selector on dots, and TryParseSegment splits each
 * segment into a property name and the indexes read by TryReadIndexToken. The current JsonElement
 * then steps through the property and then the array positions, and ExtractJsonString turns the
 * final element into text. An empty input, bad segment, missing property, out-of-range index or
 * parse error is logged, and the original json is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace VantageMCPServer.Utils
{
    /// <summary>
    /// Select a JSON property from tools' response JSON string.
    /// </summary>
    public class SelectJSONPorperty
    {
        public static string GetValue(string json, string selector)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(selector))
            {
                Logger.Error($"SelectJSONPorperty.GetValue failed. Selector '{selector}' is invalid or json is empty.");
                return json;
            }

            // Empty entries are dropped, so "a..b" walks the same path as "a.b", and a property
            // name that contains a dot cannot be addressed.
            var segments = selector.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                Logger.Error($"SelectJSONPorperty.GetValue failed. Selector '{selector}' does not contain a valid path.");
                return json;
            }

            try
            {
                using var document = JsonDocument.Parse(json);
                var element = document.RootElement;

                foreach (var segment in segments)
                {
                    if (!TryParseSegment(segment, out var propertyName, out var arrayIndexes))
                    {
                        Logger.Error($"SelectJSONPorperty.GetValue failed. Selector '{selector}' was not found in {json}.");
                        return json;
                    }

                    // An empty name, as in the segment "[2]", applies the indexes to the current
                    // element, for example a root array.
                    if (!string.IsNullOrEmpty(propertyName))
                    {
                        if (!element.IsObject() || !element.TryGetProperty(propertyName, out element))
                        {
                            Logger.Error($"SelectJSONPorperty.GetValue failed. Selector '{selector}' was not found in {json}.");
                            return json;
                        }
                    }

                    foreach (var arrayIndex in arrayIndexes)
                    {
                        if (!TryGetArrayElement(element, arrayIndex, out element))
                        {
                            Logger.Error($"SelectJSONPorperty.GetValue failed. Selector '{selector}' was not found in {json}.");
                            return json;
                        }
                    }
                }

                return ExtractJsonString(element);
            }
            catch (Exception ex)
            {
                Logger.Error($"SelectJSONPorperty.GetValue failed. Selector '{selector}' in {json}, exception: {ex.Message}");
                return json;
            }
        }

        private static bool TryParseSegment(string segment, out string propertyName, out List<int> arrayIndexes)
        {
            arrayIndexes = new List<int>();

            var bracketStart = segment.IndexOf('[');
            if (bracketStart < 0)
            {
                propertyName = segment;
                return true;
            }

            // For "list[1][0]" the name is "list" and the loop reads index 1 and then 0, so
            // consecutive brackets index into nested arrays.
            propertyName = segment.Substring(0, bracketStart);

            var index = bracketStart;
            // Each pass must start at '[' and consume through ']', so trailing text such as
            // "list[1]x" fails the whole segment.
            while (index < segment.Length)
            {
                if (!TryReadIndexToken(segment, ref index, out var arrayIndex))
                {
                    return false;
                }

                arrayIndexes.Add(arrayIndex);
            }

            return true;
        }

        private static bool TryReadIndexToken(string path, ref int index, out int arrayIndex)
        {
            arrayIndex = -1;

            if (index >= path.Length || path[index] != '[')
            {
                return false;
            }

            index++;
            var start = index;
            // Only digits are accepted, so a negative index like "[-1]" and empty brackets "[]"
            // are rejected.
            while (index < path.Length && char.IsDigit(path[index]))
            {
                index++;
            }

            if (index == start || index >= path.Length || path[index] != ']')
            {
                return false;
            }

            // TryParse fails on digit runs too large for an int, such as "[99999999999]".
            if (!int.TryParse(path.Substring(start, index - start), out arrayIndex))
            {
                return false;
            }

            index++;
            return true;
        }

        private static bool TryGetArrayElement(JsonElement element, int arrayIndex, out JsonElement arrayElement)
        {
            arrayElement = default;

            // This bounds check keeps the indexer below from throwing on an index past the end of
            // a short array.
            if (!element.IsArray() || arrayIndex < 0 || arrayIndex >= element.GetArrayLength())
            {
                return false;
            }

            arrayElement = element[arrayIndex];
            return true;
        }

        private static string ExtractJsonString(JsonElement element)
        {
            // Strings come back without quotes, and an object with exactly one property is
            // unwrapped recursively, so {"a":{"b":"x"}} yields x; any other value goes through
            // SafeToString.
            if (element.IsString())
            {
                return element.GetString() ?? string.Empty;
            }

            if (element.IsObject())
            {
                var properties = element.EnumerateObject().ToList();
                if (properties.Count == 1)
                {
                    return ExtractJsonString(properties[0].Value);
                }
            }

            return element.SafeToString();
        }
    }
}
