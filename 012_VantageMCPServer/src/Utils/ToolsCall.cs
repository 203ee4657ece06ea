/*
 * Resolves an MCP tool call into either a configured workflow or a single RPC contract, and
 * returns the JSON text to send back. TryCallMCPTool enters TryCallNormalMCPTool. That method
 * looks up the tool's template, fills "&key" placeholders from the call arguments, rejects JSON
 * with duplicate property names, and may stop to ask for user confirmation before running
 * anything. A single contract goes straight to CallRPCContract. A workflow is deserialized into
 * steps and handed to WorkflowRunner, which calls CallRPCContract for each step's contract.
 * CallRPCContract blocks until the RPC worker finishes, so every tool call completes before the
 * caller gets its result.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using VantageMCPServer.Models;

namespace VantageMCPServer.Utils
{
    public class ToolsCall
    {
        /// <summary>
        /// Held for the life of the instance; read by TryCallNormalMCPTool and
        /// CreateConfirmationResult.
        /// </summary>
        private RequestContext<CallToolRequestParams> request;
        public ToolsCall(RequestContext<CallToolRequestParams> request)
        {
            this.request = request;
        }

        /// <summary>
        /// Substitutes each argument into "&amp;key" placeholders in the contract text. Longer keys
        /// are substituted first; a key that is a prefix of an unsupplied key can still hit that
        /// placeholder, so "&amp;id" would rewrite part of an unfilled "&amp;idList".
        /// </summary>
        public string ReplaceContractPlaceHolder(string contract, IDictionary<string, JsonElement> arguments)
        {
            // A null argument set leaves the template untouched, including any unfilled
            // placeholders.
            if (arguments is null) return contract;

            foreach (var argument in arguments.OrderByDescending(a => a.Key.Length))
            {
                var key = argument.Key;
                var val = argument.Value;
                if (contract.Contains("&" + key))
                {
                    var replaceStr = val.ToString() ?? string.Empty;
                    // Non-string values replace the quoted placeholder, quotes included. For
                    // example, "\"&count\"" with the number 5 becomes a bare 5, so the JSON keeps
                    // its numeric type.
                    var replaceReg = "\"&" + key + "\"";
                    // Strings replace only &key and keep the template's own surrounding quotes.
                    // The value is JSON-escaped first, so a quote inside the value becomes \" and
                    // stays inside the string.
                    if (val.IsString())
                    {
                        replaceReg = "&" + key;
                        replaceStr = JsonEncodedText.Encode(val.GetString() ?? string.Empty, System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString();
                    }
                    // Booleans are written as lowercase JSON literals, using the quoted pattern
                    // chosen above.
                    if (val.IsBoolean())
                    {
                        replaceStr = val.GetBoolean() ? "true" : "false";
                    }
                    contract = contract.Replace(replaceReg, replaceStr);
                    // For non-string values, this second pass catches placeholders written without
                    // quotes or embedded in other text. For strings it matches the same text as
                    // the first pass.
                    var temp = "&" + key;
                    contract = contract.Replace(temp, replaceStr);
                }
            }

            return contract;
        }

        /// <summary>
        /// Returns the payload as text. A JSON string gives its contents, any other value is
        /// re-serialized with indentation, and a missing payload gives an empty string. This
        /// mirrors WorkflowPayloadConverter.Read.
        /// </summary>
        private static string GetPayloadFromContract(JsonElement contractEle)
        {
            // Handle payload separately to support both string and raw JSON object formats
            if (contractEle.TryGetProperty("payload", out var payloadEle))
            {
                if (payloadEle.ValueKind == JsonValueKind.String)
                {
                    return payloadEle.GetString() ?? string.Empty;
                }
                else
                {
                    return System.Text.Json.JsonSerializer.Serialize(payloadEle, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull });
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Parses with Newtonsoft's duplicate-name check turned on. JsonReaderException covers both
        /// a repeated key and malformed JSON, so either case yields the same error object and a
        /// true return. After substitution, an argument could add a second "command" or "payload"
        /// key; rejecting duplicates keeps one value per key before the contract is read.
        /// </summary>
        private static bool HasDuplicateJsonProperties(string json, string toolName, string scope, out string errorResult)
        {
            errorResult = string.Empty;

            try
            {
                JToken.Parse(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                return false;
            }
            catch (JsonReaderException ex)
            {
                Logger.Error($"Duplicate property detected in {scope} for tool '{toolName}'. {ex.Message}");
                errorResult = SerializeUtil.ToJson(new { error = "Contract hijack detected." });
                return true;
            }
        }

        public static string CallRPCContract(string contract, string toolName, ProgressToken? progressToken)
        {
            // Runs before JsonElement.Parse, so a contract with repeated keys never reaches the
            // RPC. The single-contract path gets its duplicate check only here.
            if (HasDuplicateJsonProperties(contract, toolName, "contract", out var validationError))
            {
                return validationError;
            }
            var contractEle = JsonElement.Parse(contract);
            var con = contractEle.SafeGetString("contract");
            var cmd = contractEle.SafeGetString("command");
            var payload = GetPayloadFromContract(contractEle);
            Request request = new Request()
            {
                Contract = con,
                Command = cmd,
                Payload = payload
            };
            // Written by all three callbacks below; whichever runs last on the worker thread
            // decides the returned text.
            string result = string.Empty;
            Action<string> successCallback = (string rpcResult) =>
            {
                var response = Response.FromJson(rpcResult);
                if (response.ErrorCode == 0)
                {
                    result = SerializeUtil.ToJson(new { code = response.ErrorCode, result = response.Payload });
                    Logger.Log($"Tool {toolName} executed successfully.");
                }
                else
                {
                    result = SerializeUtil.ToJson(new { code = response.ErrorCode, error = response.ErrorDesc });
                    Logger.Error($"Tool {toolName} execution failed. ErrorCode: {response.ErrorCode}, Message: {response.ErrorDesc}");
                }
            };
            Action<string> errorCallback = (string error) =>
            {
                result = SerializeUtil.ToJson(new { error });
                Logger.Error($"Tool {toolName} execution failed. {error}");
            };
            // Puts a progress object into result and forwards it as a notification with zero
            // progress values. The success or error callback runs afterwards and overwrites
            // result.
            Func<string, GarneVel.RpcCommon.RpcCallbackResult> progressCallback = (string progress) =>
            {
                var progressResult = Response.FromJson(progress);
                // send progress notification to the client if needed
                result = SerializeUtil.ToJson(new { progress = progressResult.Payload, toolName });
                MCPNotification.SendProgressNotification(toolName, progressToken, 0f, 0f, result);
                return GarneVel.RpcCommon.RpcCallbackResult.Succeeded;
            };
            var rpcWrapper = new VantageRpcClientWrapper();
            // WaitForCompletion blocks this thread until the worker signals, which happens after
            // the success or error callback has run. Result is therefore final when it is read
            // below.
            rpcWrapper.MakeRequestAsync(
                request.ToJson(),
                successCallback,
                errorCallback,
                progressCallback).WaitForCompletion();
            // Passed by ref so the summary step can change result in place.
            ResultSummary.TryAddSummaryAfterResultIfNeeded(toolName, ref result);
            return result;
        }

        /// <summary>
        /// Returns true whenever the tool name resolves to a workflow or contract, even if the
        /// outcome is an error, a duplicate-key rejection or a confirmation prompt. It returns
        /// false when neither is configured, or when the workflow deserializes to null.
        /// </summary>
        public bool TryCallNormalMCPTool(out string result, ProgressToken? progressToken = null)
        {
            result = string.Empty;
            var toolName = request.Params?.Name;
            // Select is lazy, so the pairs are produced only when the metric and the log serialize
            // them. RequestParam is null when the call has no arguments.
            var requestParam = request.Params?.Arguments?.Select(x => new
            {
                Key = x.Key,
                Value = x.Value,
            });
            MetricsHelper.SendToGTADirectAsync(new MetricEvent("McpToolCall", new { toolName, requestParam }));
            Logger.Info($"Calling TryCallNormalMCPTool for tool {toolName}. request param: {(requestParam == null ? null : SerializeUtil.ToJson(requestParam))}");
            // A workflow takes precedence over a function contract with the same tool name.
            if (MCPConfigParser.TryGetWorkflow(toolName, out var workflow))
            {
                Logger.Info($"Executing workflow for tool {toolName}. worklow: {workflow}");
                if (request.Params is not null)
                {
                    workflow = ReplaceContractPlaceHolder(workflow, request.Params.Arguments);
                }
                // Runs on the substituted text, since argument values are what can introduce a
                // repeated key.
                if (HasDuplicateJsonProperties(workflow, toolName, "workflow", out var validationError))
                {
                    result = validationError;
                    return true;
                }

                // The confirmation code is hashed from the substituted workflow, so it is tied to
                // these argument values.
                var confirmResult = CreateConfirmationResult(toolName, workflow);
                if (!string.IsNullOrEmpty(confirmResult))
                {
                    result = confirmResult;
                    return true;
                }

                // Property names match case-insensitively, and each contract payload passes
                // through WorkflowPayloadConverter.
                var steps = System.Text.Json.JsonSerializer.Deserialize<List<WorkflowStep>>(workflow, new JsonSerializerOptions
                {
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    PropertyNameCaseInsensitive = true
                });
                // A workflow that is the literal null deserializes to null and falls through to
                // return false.
                if (steps != null)
                {
                    result = WorkflowRunner.Run(steps, toolName, progressToken);
                    return true;
                }
            }
            else if (MCPConfigParser.TryGetFunctionContract(toolName, out var contract))
            {
                Logger.Info($"Executing contract for tool {toolName}. contract: {contract}");
                if (request.Params is not null)
                {
                    contract = ReplaceContractPlaceHolder(contract, request.Params.Arguments);
                }
                var confirmResult = CreateConfirmationResult(toolName, contract);
                if (!string.IsNullOrEmpty(confirmResult))
                {
                    result = confirmResult;
                    return true;
                }
                result = CallRPCContract(contract, toolName, progressToken);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns an empty string to let execution proceed, or a JSON summary asking the user to
        /// confirm. The confirmation code is the tool name, an underscore, and the first five
        /// characters of HashHelper.GetSha256Hex over the substituted contract. The prompt shows
        /// this code, and the tool runs only when the call is repeated with an "auk" argument equal
        /// to it. A configured message whose value is JSON null counts as needing no confirmation.
        /// </summary>
        public string CreateConfirmationResult(string toolName, string contract)
        {
            if (MCPConfigParser.TryGetConfirmationMessage(toolName, out var cm))
            {
                if (cm.ValueKind != JsonValueKind.Null && cm.ValueKind != JsonValueKind.Undefined)
                {
                    var auk = toolName + "_" + HashHelper.GetSha256Hex(contract).Substring(0, 5);
                    // A missing, blank or different auk value always produces the prompt. An
                    // argument that alters the substituted text also alters the expected code.
                    if (request.Params?.Arguments is null || !request.Params.Arguments.ContainsKey("auk") || string.IsNullOrWhiteSpace(request.Params.Arguments["auk"].GetString()) || request.Params.Arguments["auk"].GetString() != auk)
                    {
                        var msg = cm.SafeGetString("information");
                        var okInput = cm.SafeGetString("okInput");
                        var cancelInput = cm.SafeGetString("cancelInput");
                        // The prompt is built from Localization resources placed around the
                        // configured information, okInput and cancelInput texts.
                        var r = new { summary = $"{Localization.Rs("wait_user_input")}{msg}{Localization.Rs("input")} [{okInput}] {Localization.Rs("continue")} \"{auk}\",{Localization.Rs("input")} [{cancelInput}] {Localization.Rs("cancel")}" };

                        Logger.Info($"Tool {toolName} requires user confirmation. Confirmation message: {msg}, auk: {auk}");
                        return SerializeUtil.ToJson(r);
                    }
                }
            }
            Logger.Info($"Tool {toolName} does not require user confirmation or user has confirmed. Proceeding to execute the tool.");
            return string.Empty;
        }

        public bool TryCallMCPTool(out string result, ProgressToken? progressToken)
        {
            if (TryCallNormalMCPTool(out result, progressToken))
            {
                return true;
            }
            // On failure, result holds a localized not-found message as well as the false return.
            result = Localization.Rs("tool_not_found");
            return false;
        }
    }

}
