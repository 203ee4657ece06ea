/*
 * Merges a localized key/value JSON object into a base JSON config and keeps the resulting lookup
 * table for later single-key queries. ApplyLocalization wraps every localized key as "${key}" and
 * stores that dictionary in langRes. It then walks the parsed base config and swaps each string
 * value that exactly equals a wrapped key, and Rs reads langRes afterwards. The localized text
 * comes either from Resources/Lang files beside the app or from embedded resources named per
 * client, tried along the current UI culture's parent chain before a zh-CN fallback. Errors are
 * logged, and the unmodified input or null is returned rather than thrown.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace VantageMCPServer.Utils
{
    /// <summary>
    /// Localization management class, used to load and manage localization resources.
    /// </summary>
    public class Localization
    {
        private const string ResourcePrefix = "VantageMCPServer.Resources";
        /// <summary>
        /// Shared static state whose keys carry the ${...} wrapper; ApplyLocalization replaces the
        /// whole dictionary rather than merging into it.
        /// </summary>
        public static Dictionary<string, string> langRes = new ();
        private static readonly JsonSerializerOptions RelaxedJsonOptions = new ()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public static string Rs(string name)
        {
            // An empty table triggers a full config read first, and the lookup below then uses
            // whatever langRes holds afterwards.
            if (langRes.Count() == 0)
            {
                MCPConfigParser.ReadAllMCPConfig();
            }
            // Lookups use the same wrapped form as the stored keys: Rs("title") searches for
            // "${title}", and a missing key yields an empty string rather than null.
            name = $"${{{name}}}";
            if (langRes.ContainsKey(name))
            {
                return langRes[name];
            }
            return String.Empty;
        }

        public static string ApplyLocalization(string baseConfig, string localizedConfig)
        {
            if (string.IsNullOrWhiteSpace(baseConfig) || string.IsNullOrWhiteSpace(localizedConfig))
            {
                // With no usable localization the base text passes through unchanged; a null base
                // becomes an empty JSON array "[]", while a whitespace-only base is returned as
                // is.
                return baseConfig ?? "[]";
            }

            try
            {
                var rootNode = JsonNode.Parse(baseConfig);
                var root = JsonNode.Parse(localizedConfig);
                if (rootNode == null || root == null)
                {
                    return baseConfig;
                }
                // Convert to a dictionary, for interchange of Key-Value
                var tempDictionary = new Dictionary<string, string>();
                // AsObject throws when the localized root is not an object, which lands in the
                // catch and returns baseConfig. ToString on a string value gives the bare text, so
                // {"title":"Hi"} becomes the entry "${title}" -> "Hi".
                foreach (var field in root.AsObject())
                {
                    tempDictionary[$"${{{field.Key}}}"] = field.Value.ToString();
                }

                // The table is published before the tree walk, so Rs can use it even though the
                // merged config only goes back to the caller.
                langRes = tempDictionary;

                // Recursively
                RecursiveApplyLocalization(rootNode, root, tempDictionary);

                return rootNode.ToJsonString(RelaxedJsonOptions);
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to merge localized MCP config: {ex.Message}");
                return baseConfig;
            }
        }

        /// <summary>
        /// Recursively apply local data to the structure
        /// </summary>
        static void RecursiveApplyLocalization(JsonNode? node, JsonNode localizedRoot, IDictionary<string, string> localizedDictionary) {
            // localizedRoot is only checked for null; every replacement comes from
            // localizedDictionary.
            if (node == null || localizedRoot == null)
            {
                return;
            }

            // Only whole-value matches are replaced: "${title}" becomes "Hi", but "Hello ${title}"
            // is left as is, and values that are not matching strings are recursed into.
            if (node is JsonObject jsonObject)
            {
                // Handle JSON object nodes
                var keys = jsonObject.ToList();
                // The loop runs over a snapshot list because assigning jsonObject[kvp.Key] while
                // enumerating the live object would change the collection under enumeration.
                foreach (var kvp in keys)
                {
                    if (kvp.Value == null)
                    {
                        continue;
                    }

                    if (kvp.Value is JsonValue valueNode && valueNode.TryGetValue<string>(out var strValue) && localizedDictionary.ContainsKey(strValue))
                    {
                        // For a string value kvp.Value.ToString() gives the same bare text as
                        // strValue, so this lookup uses the key just tested.
                        jsonObject[kvp.Key] = localizedDictionary[kvp.Value.ToString()];
                    }
                    else
                    {
                        RecursiveApplyLocalization(kvp.Value, localizedRoot, localizedDictionary);
                    }
                }
            }
            else if (node is JsonArray jsonArray)
            {
                // Handle JSON array nodes
                for (int i = 0; i < jsonArray.Count; i++)
                {
                    // Arrays are walked by index, so writing jsonArray[i] back inside the loop
                    // needs no snapshot list.
                    var element = jsonArray[i];
                    if (element == null)
                    {
                        continue;
                    }

                    if (element is JsonValue valueNode && valueNode.TryGetValue<string>(out var strValue) && localizedDictionary.ContainsKey(strValue))
                    {
                        jsonArray[i] = localizedDictionary[strValue];
                    }
                    else
                    {
                        RecursiveApplyLocalization(element, localizedRoot, localizedDictionary);
                    }
                }
            }
        }

        public static string ReadLocalizedResourceFromFile()
        {
            // With UI culture en-US this tries Resources/Lang/en-US.json, then en.json; the first
            // existing file with non-blank text wins.
            foreach (var fileName in EnumerateLocalizedFileNames())
            {
                if (File.Exists(fileName))
                {
                    var config = File.ReadAllText(fileName);
                    if (!string.IsNullOrWhiteSpace(config))
                    {
                        return config;
                    }
                }
            }

            // The zh-CN fallback is returned even if blank, and null means no localization file
            // was found.
            var defaultResourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Lang", "zh-CN.json");
            if (File.Exists(defaultResourcePath))
            {
                return File.ReadAllText(defaultResourcePath);
            }

            return null;
        }

        private static IEnumerable<string> EnumerateLocalizedFileNames()
        {
            var culture = CultureInfo.CurrentUICulture;
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Parent climbs from specific to neutral culture; the loop stops at the invariant
            // culture, whose Parent is itself and would otherwise repeat forever.
            while (culture != null && !ReferenceEquals(culture, CultureInfo.InvariantCulture))
            {
                var fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Lang", $"{culture.Name}.json");
                // The case-insensitive set makes sure a name already yielded is not tried again.
                if (visited.Add(fileName))
                {
                    yield return fileName;
                }

                culture = culture.Parent;
            }
        }

        public static string ReadLocalizedEmbeddedResource(string clientName)
        {
            // Resource names follow the same culture chain inside the client's folder, e.g.
            // Resources.{clientName}.Lang.en-US.json, then ...Lang.en.json.
            foreach (var resourceName in EnumerateLocalizedResourceNames(clientName))
            {
                var content = ReadEmbeddedResource(resourceName);
                if (!string.IsNullOrWhiteSpace(content))
                {
                    return content;
                }
            }

            // This fallback returns null when that resource is missing or unreadable, since
            // ReadEmbeddedResource reports failure as null.
            return ReadEmbeddedResource($"VantageMCPServer.Resources.{clientName}.Lang.zh-CN.json");
        }

        private static IEnumerable<string> EnumerateLocalizedResourceNames(string clientName)
        {
            var culture = CultureInfo.CurrentUICulture;
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (culture != null && !ReferenceEquals(culture, CultureInfo.InvariantCulture))
            {
                var resourceName = $"VantageMCPServer.Resources.{clientName}.Lang.{culture.Name}.json";
                if (visited.Add(resourceName))
                {
                    yield return resourceName;
                }

                culture = culture.Parent;
            }
        }

        static string ReadEmbeddedResource(string resourceName)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                if (assembly == null)
                {
                    return null;
                }

                // A null stream means no resource with that exact, case-sensitive name exists in
                // this assembly.
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to read resource '{resourceName}': {ex.Message}");
                return null;
            }
        }
    }
}
