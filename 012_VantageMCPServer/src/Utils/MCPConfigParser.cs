/*
 * Turns JSON tool definitions into MCP Tool objects and keeps per-tool side data for later lookup.
 * GetAvailableTools and LoadAllTools read the config: the merged and localized embedded resources
 * for the detected client type, or, when CvHelper.ShouldBypassCv is true and the Resources folder
 * files yield text, those files merged instead. ParseMCPConfigToTool filters each entry by client
 * allow list and applicability, and BuildTool turns it into a Tool whose input schema comes from
 * buildObjectSchema. While building, each tool's contract, workflow, confirmation and summary are
 * written into static dictionaries, so the TryGet lookups only find a tool after a load has built
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarneVel.Utilities.CVHelper.Validation;
using Newtonsoft.Json.Linq;
using ModelContextProtocol.Protocol;

namespace VantageMCPServer.Utils
{
    public class MCPConfigParser
    {
        public static string _jsonMCPConfig;

        /// <summary>
        /// Root of every manifest resource name read here; the client folder name and a dot follow
        /// it before the file part.
        /// </summary>
        private const string ResourcePrefix = "VantageMCPServer.Resources";

        /// <summary>
        /// Static maps keyed by tool name, filled by BuildTool and read by the TryGet methods;
        /// nothing here removes entries, so a later load overwrites the tools it builds again and
        /// leaves the others in place. This one holds the contract text of tools without a
        /// workflow.
        /// </summary>
        private static Dictionary<string, string> _functionContractMap = new Dictionary<string, string>();
        /// <summary>
        /// Workflow text of tools that declare one; such tools get no contract entry.
        /// </summary>
        private static Dictionary<string, string> _functionWorkflowMap = new Dictionary<string, string>();
        /// <summary>
        /// Raw userConfirmation element of each tool whose value is not null;
        /// TryGetConfirmationMessage only hands it out when it is a JSON object.
        /// </summary>
        private static Dictionary<string, JsonElement> _confirmationMap = new Dictionary<string, JsonElement>();
        /// <summary>
        /// Raw summaryPrompt element, stored whatever its kind; TryGetSummaryMessage likewise
        /// requires an object.
        /// </summary>
        private static Dictionary<string, JsonElement> _summaryMap = new Dictionary<string, JsonElement>();

        /// <summary>
        /// The clientName given here only feeds the allow-list filter; the embedded resource folder
        /// is chosen from ClientDetector inside ReadAllMCPConfig.
        /// </summary>
        public static List<Tool> GetAvailableTools(string clientName)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            var tools = LoadAllTools(clientName);
            Logger.Log($"Loaded {tools.Count} tools from Vantage MCP configuration, loaded time: {stopwatch.ElapsedMilliseconds}ms");
            // Runs after loading, so any dynamic-tool applicability checks that IsApplicable
            // started during the load have already been started.
            DynamicTool.NotifyToolChangeWhenDynamicToolApplicabeResolved();
            return tools;
        }

        public static string ReadAllMCPConfig()
        {
            // The embedded config is always read first and is returned unless the file override
            // below yields non-blank text.
            var cvConfigJson = ReadAllMcpConfigFromEmbeddedResource();
            // In bypass mode the Resources folder next to the executable replaces the embedded
            // config as a whole; an empty string from ReadAllMCPConfigFromFile (missing folder, no
            // files, read error) keeps the embedded one.
            if (CvHelper.ShouldBypassCv())
            {
                var fileConfig = ReadAllMCPConfigFromFile();
                if (!string.IsNullOrWhiteSpace(fileConfig))
                {
                    cvConfigJson = fileConfig;
                }
            }
            return cvConfigJson;
        }

        private static string GetClientName()
        {
            var _clientType = ClientDetector.GetClientType();
            string clientName;
            // Maps the detected client type to the lowercase folder segment used in resource
            // names; any other type throws InvalidOperationException, which LoadAllTools catches
            // and turns into an empty tool list.
            switch (_clientType)
            {
                case ClientType.Consumer:
                    clientName = "consumer";
                    break;
                case ClientType.Commercial:
                    clientName = "commercial";
                    break;
                case ClientType.Velvitor:
                    clientName = "velvitor";
                    break;
                default:
                    throw new InvalidOperationException();
            }
            return clientName;
        }

        /// <summary>
        /// Merge multiple MCP config JSON strings into a single JArray string.
        /// Each config must be a valid JSON array.
        /// </summary>
        private static string MergeMcpConfigs(List<string> mcpConfigList)
        {
            // A null or empty list gives an empty array, so callers always get parseable JSON.
            if (mcpConfigList == null || mcpConfigList.Count == 0)
            {
                return "[]";
            }
            var merged = new JArray();
            foreach (var mcpConfig in mcpConfigList)
            {
                // Null entries come from failed ReadEmbeddedResource calls and are skipped along
                // with blank ones.
                if (string.IsNullOrWhiteSpace(mcpConfig))
                {
                    continue;
                }
                // Each entry is parsed on its own: text that is not a JSON array, such as an
                // object or malformed JSON, is logged and dropped while the other entries still
                // merge. E.g. "[1,2]", "{}" and "[3]" give [1,2,3].
                try
                {
                    var array = JArray.Parse(mcpConfig);
                    foreach (var item in array)
                    {
                        merged.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to merge MCP config: " + ex.Message);
                }
            }
            // Compact output; items keep the order of the input list.
            return merged.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Read MCP config from embedded resource files of the current client type.
        /// </summary>
        public static string ReadAllMcpConfigFromEmbeddedResource()
        {
            return ReadAllMcpConfigFromEmbeddedResource(GetClientName());
        }

        /// <summary>
        /// Read MCP config from embedded resource files under Resources/{clientName} folder. All ".json" files except the language files are merged.
        /// </summary>
        private static string ReadAllMcpConfigFromEmbeddedResource(string clientName)
        {
            // Fallback when the assembly is unavailable; replaced by the merged result below.
            var defaultJson = "[]";
            var assembly = Assembly.GetExecutingAssembly();
            if (assembly == null)
            {
                return defaultJson;
            }

            // read all json files under Resources/{clientName} folder except the Lang ones, e.g. "VantageMCPServer.Resources.consumer.*.json"
            var resourceNames = assembly.GetManifestResourceNames()
                                        .Where(name => name.StartsWith($"{ResourcePrefix}.{clientName}.")
                                        && !name.StartsWith($"{ResourcePrefix}.{clientName}.Lang")
                                        && name.EndsWith(".json", StringComparison.InvariantCultureIgnoreCase))
                                        .ToList();
            var mcpConfigList = new List<string>();
            foreach (var resourceName in resourceNames)
            {
                // A resource that cannot be read yields null, which MergeMcpConfigs skips.
                var json = ReadEmbeddedResource(resourceName);
                mcpConfigList.Add(json);
            }
            var mergedJson = MergeMcpConfigs(mcpConfigList);
            if (!string.IsNullOrWhiteSpace(mergedJson))
            {
                defaultJson = mergedJson;
            }
            // Localization runs after merging, on the whole array, using the Lang resources that
            // the name filter above left out.
            var languageMap = Localization.ReadLocalizedEmbeddedResource(clientName);
            if (!string.IsNullOrWhiteSpace(languageMap))
            {
                defaultJson = Localization.ApplyLocalization(defaultJson, languageMap);
            }
            return defaultJson;
        }

        /// <summary>
        /// Read MCP config from files under Resources folder in the application directory.
        /// </summary>
        public static string ReadAllMCPConfigFromFile()
        {
            string[] jsonFilePaths = new string[] { };
            string folderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
            // A missing or inaccessible folder returns an empty string, which makes
            // ReadAllMCPConfig keep the embedded config; only top-level .json files are read,
            // subfolders are ignored.
            try
            {
                jsonFilePaths = Directory.GetFiles(folderPath, "*.json", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to read MCP config files from folder '{folderPath}': {ex.Message}");
                return string.Empty;
            }
            if (!jsonFilePaths.Any())
            {
                Logger.Error("MCP config file not found: " + folderPath);
                return string.Empty;
            }
            // Unlike invalid JSON, which MergeMcpConfigs only skips, a file that cannot be read
            // throws here and discards the whole file config.
            try
            {
                var mcpConfigList = new List<string>();
                foreach (var jsonFilePath in jsonFilePaths)
                {
                    var jsonString = File.ReadAllText(jsonFilePath);
                    mcpConfigList.Add(jsonString);
                }
                var mergedJson = MergeMcpConfigs(mcpConfigList);
                if (string.IsNullOrWhiteSpace(mergedJson))
                {
                    Logger.Error($"No valid MCP config found in folder '{folderPath}'.");
                    return string.Empty;
                }
                // File-based localization comes from its own reader, not from the client-specific
                // embedded Lang resources.
                var languageMap = Localization.ReadLocalizedResourceFromFile();
                if (!string.IsNullOrWhiteSpace(languageMap))
                {
                    return Localization.ApplyLocalization(mergedJson, languageMap);
                }
                return mergedJson;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to read MCP config from '{folderPath}': {ex.Message}");
                return string.Empty;
            }
        }

        private static string ReadEmbeddedResource(string resourceName)
        {
            try
            {
                // Never throws: a missing assembly, a missing resource name or a read error all
                // end as null, the last one logged.
                var assembly = Assembly.GetExecutingAssembly();
                if (assembly == null)
                {
                    return null;
                }

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    using (var reader = new StreamReader(stream))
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

        /// <summary>
        /// Build JsonNode based on a pure JsonElement.
        /// </summary>
        private static void buildObjectSchema(JsonObject host, JsonElement objEle)
        {
            // Each property of objEle becomes a type/description node under host, and its name is
            // appended to the "required" array of host's parent, so every listed parameter is
            // marked required; e.g. a parameter named city yields a properties.city node and
            // "city" in required. Properties with an empty name are skipped.
            foreach (var property in objEle.EnumerateObject())
            {
                var objName = property.Name;
                if (string.IsNullOrEmpty(objName))
                {
                    continue;
                }
                var objDef = property.Value;
                var nodeSchema = new JsonObject
                {
                    ["type"] = objDef.SafeGetString("type"),
                    ["description"] = objDef.SafeGetString("description"),
                };

                // Add to properties node.
                host[objName] = nodeSchema;

                // Add to host's required node.
                var hostParent = host.Parent as JsonObject;
                // Parent is only set when host is already attached to a schema object; every
                // caller attaches host before recursing, otherwise no required array would be
                // written.
                if (hostParent != null)
                {
                    if (!hostParent.ContainsKey("required"))
                    {
                        hostParent["required"] = new JsonArray();
                    }
                    hostParent["required"]?.AsArray()?.Add(objName);
                }

                // Only object and array types look at "definition"; for any other type it is
                // ignored.
                if (objDef.TryGetProperty("definition", out var objDefinition))
                {
                    switch (nodeSchema["type"]?.ToString())
                    {
                        case "object":
                            // The properties node is attached to nodeSchema before recursing, so
                            // inside the call its parent is nodeSchema and the nested names land
                            // in nodeSchema's required array.
                            JsonObject nodeProperties = new JsonObject();
                            nodeSchema["properties"] = nodeProperties;
                            // build object recursively
                            buildObjectSchema(nodeProperties, objDefinition);
                            break;
                        case "array":
                            // For an array, definition describes the item type; e.g.
                            // {"type":"array","definition":{"type":"number"}} gives number items
                            // with no further recursion.
                            var nodeItems = new JsonObject
                            {
                                ["type"] = objDefinition.SafeGetString("type"),
                                ["description"] = objDefinition.SafeGetString("description"),
                            };
                            var isObjectArray = objDefinition.SafeGetString("type") == "object";
                            var isArrayArray = objDefinition.SafeGetString("type") == "array";
                            // Object or array items recurse one level further into definition's
                            // own definition: object items get a properties node, array items an
                            // items node, and the container is attached to nodeItems first so
                            // required lands on nodeItems.
                            if (isArrayArray || isObjectArray)
                            {
                                var objectOrArrayArrayItems = new JsonObject();
                                if (isArrayArray)
                                {
                                    nodeItems["items"] = objectOrArrayArrayItems;
                                }
                                else
                                {
                                    nodeItems["properties"] = objectOrArrayArrayItems;
                                }
                                // build object or array of array recursively
                                buildObjectSchema(objectOrArrayArrayItems, objDefinition.SafeGetProperty("definition"));
                            }
                            // Attached after the recursion, which only needs nodeItems as the
                            // container's parent.
                            nodeSchema["items"] = nodeItems;
                            break;
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Build tool from json element.
        /// </summary>
        private static List<Tool> BuildTool(JsonElement jsonEle)
        {
            // Returns a list with exactly one tool, or throws.
            var tools = new List<Tool>();

            var tool = new Tool()
            {
                Name = string.Empty
            };

            // Both fields are required and a JSON null counts as missing; GetString also throws
            // when a value is present but not a string.
            var toolName = jsonEle.TryGetProperty("toolName", out JsonElement toolNameEle) ? toolNameEle.GetString() : null;
            var description = jsonEle.TryGetProperty("description", out JsonElement descriptionEle) ? descriptionEle.GetString() : null;
            if (toolName == null || description == null)
            {
                throw new ArgumentException("MCP tool config must have at least 'name' and 'description' field.");
            }

            // workflow wins: a tool declaring both stores only its workflow, so
            // TryGetFunctionContract finds nothing for it; declaring neither throws.
            if (jsonEle.TryGetProperty("workflow", out JsonElement workflow))
            {
                _functionWorkflowMap[toolName] = workflow.ToString();
            }
            else
            {
                if (jsonEle.TryGetProperty("contract", out JsonElement contract))
                {
                    _functionContractMap[toolName] = contract.ToString();
                }
                else
                {
                    throw new ArgumentException("MCP tool config must have 'contract' or 'workflow' field.");
                }
            }

            // A non-empty confirmationDesc is the flag that drives both the description suffix and
            // the extra auk parameter below.
            string confirmationDesc = string.Empty;
            if (jsonEle.TryGetProperty("userConfirmation", out JsonElement confirmationEle)
                && confirmationEle.ValueKind != JsonValueKind.Null
                && confirmationEle.ValueKind != JsonValueKind.Undefined)
            {
                _confirmationMap[toolName] = confirmationEle;
                Logger.Log("Tool requires user confirmation.");

                confirmationDesc = Localization.Rs("confirmation_tool_append_desc");
            }

            // Stored for any value kind, including null.
            if (jsonEle.TryGetProperty("summaryPrompt", out JsonElement summaryEle))
            {
                _summaryMap[toolName] = summaryEle;
            }

            tool.Name = toolName;
            tool.Description = description + (!string.IsNullOrWhiteSpace(confirmationDesc) ? " " + confirmationDesc : "");

            // A schema is built when parameters exist or confirmation applies; otherwise
            // InputSchema is not assigned here.
            bool parametersExists = jsonEle.TryGetProperty("parameters", out JsonElement parameters);
            // add auk parameter when the tool requires user confirmation
            if (parametersExists || !string.IsNullOrEmpty(confirmationDesc))
            {
                var nodeProperties = new JsonObject();
                // nodeProperties is attached to nodeSchema before buildObjectSchema runs, which
                // lets parameter names collect in nodeSchema's required array.
                var nodeSchema = new JsonObject()
                {
                    ["type"] = "object",
                    ["properties"] = nodeProperties
                };

                if (parametersExists)
                {
                    // The map entries for this tool are already written at this point and stay
                    // even when this throws.
                    if (!parameters.IsObject())
                    {
                        throw new ArgumentException("'parameters' field must be a JSON object.");
                    }
                    // build object recursively
                    buildObjectSchema(nodeProperties, parameters);
                }

                if (!string.IsNullOrEmpty(confirmationDesc))
                {
                    var aukObject = new JsonObject()
                    {
                        ["type"] = "string",
                        ["description"] = Localization.Rs("auk_parameter_desc")
                    };
                    // auk is added directly, not through buildObjectSchema, so it is not listed in
                    // required.
                    nodeProperties["auk"] = aukObject;
                }
                // Converted to a JsonElement through its JSON text so it can be assigned to
                // InputSchema.
                var inputSchema = JsonSerializer.Deserialize<JsonElement>(nodeSchema.ToJsonString());
                // Check there is any children node
                if (nodeProperties.ToJsonString() != "{}")
                {
                    // E.g. "parameters": {} without confirmation leaves nodeProperties empty, so
                    // no InputSchema is set.
                    tool.InputSchema = inputSchema;
                }
            }

            tools.Add(tool);
            return tools;
        }

        private static bool IsApplicable(JsonElement toolConfig)
        {
            // applicable object case
            if (toolConfig.TryGetProperty("applicable", out JsonElement applicable))
            {
                // dynamic tool case
                if (DynamicTool.IsDynamicTool(toolConfig))
                {
                    // For a dynamic tool, a definite Applicable or NotApplicable result decides
                    // the answer here. InPorgess also excludes the tool for now, and the later
                    // notification handles it. The static check below is still reached for any
                    // other result.
                    var applicableAction = DynamicTool.StartCheckApplicable(toolConfig);
                    // not applicable yet, check later
                    if (applicableAction == DynamicTool.DynamicToolApplicable.InPorgess
                        || applicableAction == DynamicTool.DynamicToolApplicable.NotApplicable)
                    {
                        return false;
                    }
                    else if (applicableAction == DynamicTool.DynamicToolApplicable.Applicable)
                    {
                        return true;
                    }
                }
                // Reached for non-dynamic tools and for dynamic results other than the three
                // handled above; the static checker then decides.
                if (!ApplicableChecker.Check(applicable))
                {
                    return false;
                }
            }
            // A config without "applicable" is always applicable.
            return true;
        }

        public static List<Tool> ParseMCPConfigToTool(JsonElement config, string clientName)
        {
            var tools = new List<Tool>();
            // A single object is treated as one tool and an array as a list of tools; each must
            // pass the client allow list and applicability before BuildTool, whose exceptions are
            // not caught here and end the whole parse.
            if (config.IsObject()
                && IsAllowedClient(config, clientName)
                && IsApplicable(config))
            {
                tools.AddRange(BuildTool(config));
            }
            else if (config.IsArray())
            {
                foreach (var toolConfig in config.EnumerateArray())
                {
                    if (IsAllowedClient(toolConfig, clientName) && IsApplicable(toolConfig))
                    {
                        tools.AddRange(BuildTool(toolConfig));
                    }
                }
            }
            else
            {
                throw new ArgumentException("Invalid MCP config format." + config.ToString());
            }
            return tools;
        }

        private static bool IsAllowedClient(JsonElement toolConfig, string clientName)
        {
            // Bypass mode disables the allow list entirely.
            if (CvHelper.ShouldBypassCv())
            {
                return true;
            }

            // With a blank clientName only bypass mode admits a tool.
            if (string.IsNullOrWhiteSpace(clientName))
            {
                return false;
            }

            // An allow array restricts the tool to the listed names, compared case-insensitively,
            // so "Consumer" matches "consumer"; a missing or non-array allow admits every client.
            if (toolConfig.TryGetProperty("allow", out JsonElement allow) && allow.IsArray())
            {
                foreach (var client in allow.EnumerateArray())
                {
                    if (string.Equals(client.GetString(), clientName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
            return true;
        }

        public static List<Tool> LoadAllTools(string clientName)
        {
            var tools = new List<Tool>();
            try
            {
                // Any exception while reading the config, including an unknown client type, is
                // logged and gives an empty list.
                return LoadAllToolsByConfig(ReadAllMCPConfig(), clientName);
            }
            catch (Exception ex)
            {
                Logger.Error("Error in parsing MCP config files: " + ex.Message);
            }
            return tools;
        }

        public static List<Tool> LoadAllToolsByConfig(string config, string clientName)
        {
            var tools = new List<Tool>();
            try
            {
                // A JSON parse error or any BuildTool exception is logged and yields an empty
                // list, so one bad tool definition hides every tool in the config.
                tools = ParseMCPConfigToTool(JsonElement.Parse(config), clientName);
            }
            catch (Exception ex)
            {
                Logger.Error("Error in LoadAllToolsByConfig: " + ex.Message);
            }
            return tools;
        }

        public static bool TryGetFunctionContract(string toolName, out string contract)
        {
            // Null names are rejected up front because Dictionary.TryGetValue throws on a null
            // key; the other lookups do the same.
            if (toolName == null)
            {
                contract = string.Empty;
                return false;
            }
            return _functionContractMap.TryGetValue(toolName, out contract);
        }

        public static bool TryGetConfirmationMessage(string toolName, out JsonElement message)
        {
            if (toolName == null)
            {
                message = default;
                return false;
            }

            // A stored element that is not an object, e.g. "userConfirmation": true, still adds
            // the auk parameter in BuildTool but makes this return false.
            if (_confirmationMap.TryGetValue(toolName, out message) && message.IsObject())
            {
                return true;
            } 
            return false;
        }

        public static bool TryGetSummaryMessage(string toolName, out JsonElement message)
        {
            if (toolName == null)
            {
                message = default;
                return false;
            }

            // Same rule as confirmations: only an object summaryPrompt is returned.
            if (_summaryMap.TryGetValue(toolName, out message) && message.IsObject())
            {
                return true;
            }
            return false;
        }

        internal static bool TryGetWorkflow(string toolName, out string workflow)
        {
            if (toolName == null)
            {
                // Unlike TryGetFunctionContract, which sets an empty string, a null name here
                // yields null.
                workflow = null;
                return false;
            }
            return _functionWorkflowMap.TryGetValue(toolName, out workflow);
        }
    }
}
