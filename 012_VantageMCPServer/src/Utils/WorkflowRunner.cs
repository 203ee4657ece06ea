/*
 * Executes a deserialized workflow by walking its steps, starting with the first. Each step may
 * run its RPC contract through ToolsCall.CallRPCContract. It then fills &CONTRACT_RESULT
 * placeholders in its check results from the contract's result and picks the first matching check.
 * That check either jumps to another step by name, recursing with a shared counter that caps the
 * walk, or ends the run with a summary JSON object. A nonzero contract code ends the run early,
 * and any exception becomes a code -1 JSON error.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using ModelContextProtocol.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using VantageMCPServer.Models;
using System.Xml.XPath;

namespace VantageMCPServer.Utils
{
    internal class WorkflowRunner
    {
        /// <summary>
        /// The count is compared before it is incremented, so counts 0 through 25 pass and 26 step
        /// executions are allowed. The 27th call returns the loop error.
        /// </summary>
        private const int MAX_WORKFLOW_STEP_RECURSIVE_COUNT = 25;
        internal static string Run(List<WorkflowStep> workflowSteps, string toolName, ProgressToken? progressToken)
        {
            // A null or empty list returns an empty string, not JSON.
            if (workflowSteps == null || workflowSteps.Count == 0)
            {
                Logger.Warn("No workflow steps provided to execute. Returning empty result.");
                return string.Empty;
            }
            try
            {
                // Return the result of the last step
                int maxCount = 0;

                // The first step is the only fixed entry point. Later steps run only when a
                // matched check names them.
                return ExecuteStep(workflowSteps[0], workflowSteps, toolName, progressToken, ref maxCount);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred while running workflow. error: " + ex.Message);
                return $"{{ \"code\": -1, \"error\": \"Exception occurred while running workflow. {ex.Message}\" }}";
            }
        }

        private static string ExecuteStep(WorkflowStep step, List<WorkflowStep> workflowSteps, string toolName, ProgressToken? progressToken, ref int recursiveCount)
        {
            if (recursiveCount > MAX_WORKFLOW_STEP_RECURSIVE_COUNT)
            {
                Logger.Error($"Maximum recursive count of {MAX_WORKFLOW_STEP_RECURSIVE_COUNT} exceeded in workflow execution. Possible infinite loop detected. Aborting execution.");
                return $"{{ \"code\": -1, \"error\": \"Maximum recursive count exceeded in workflow execution. Possible infinite loop detected.\" }}";
            }
            recursiveCount++;
            Logger.Info($"Executing workflow step '{step.Name}'. Recursive count: {recursiveCount}");
            string payload = string.Empty;
            string rawResult = string.Empty;
            // 1. Execute the contract
            if (step.Contract != null && !string.IsNullOrWhiteSpace(step.Contract.Contract) && !string.IsNullOrWhiteSpace(step.Contract.Command))
            {
                // The contract is written back to JSON. Its payload goes out as a JSON string
                // through WorkflowPayloadConverter.Write, and CallRPCContract reads that as text.
                var contractJson = JsonSerializer.Serialize(step.Contract, new JsonSerializerOptions
                {
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    PropertyNameCaseInsensitive = true
                });
                rawResult = ToolsCall.CallRPCContract(contractJson, toolName, progressToken);
                Logger.Info($"Raw result from executing contract in workflow step '{step.Name}': {rawResult}");
                // Parsed to read the code and the result field. A missing or non-numeric code
                // counts as 0.
                var resultObj = System.Text.Json.JsonElement.Parse(rawResult);
                int code = 0;
                if (resultObj.TryGetProperty("code", out var codeProp) && codeProp.ValueKind == JsonValueKind.Number)
                {
                    code = codeProp.GetInt32();
                }
                if (code != 0)
                {
                    Logger.Info($"Contract execution in workflow step '{step.Name}' failed with error code {code}. Checking for failed message.");

                    if (!string.IsNullOrWhiteSpace(step.FailedMessage))
                    {
                        Logger.Info($"Returning failed message for workflow step '{step.Name}': {step.FailedMessage}");
                        // Joins the contract's error with the step's failure text. For example,
                        // "timeout" and "Disk check failed" give "timeout, Disk check failed".
                        return SerializeUtil.ToJson(new { code, error = resultObj.SafeGetString("error") + ", " + step.FailedMessage });
                    }
                    else
                    {
                        Logger.Info($"No failed message specified for workflow step '{step.Name}'. Returning raw error result.");
                        return rawResult;
                    }
                }
                // code is 0, then get payload
                payload = resultObj.SafeGetString("result");
                Logger.Info($"Extracted payload from contract result in workflow step '{step.Name}': {payload}");
            }
            else
            {
                Logger.Info($"Workflow step '{step.Name}' does not have a valid contract. Skipping execution and moving to check results if any.");
            }
            // 2. Do the post-execution step function to replace the place holder
            var resolvedArguments = new Dictionary<WorkflowCheckResult, string?>();
            var resolvedSummaries = new Dictionary<WorkflowCheckResult, string?>();
            if (step.CheckResults != null && step.CheckResults.Any())
            {
                Logger.Info($"Workflow step '{step.Name}' has {step.CheckResults.Count} check results defined. Processing check results with payload replacement if necessary.");
                // Replaced values are kept per execution, so the shared step objects keep their
                // placeholders when a step is revisited through a loop.
                step.CheckResults.ForEach(cr =>
                {
                    if (!string.IsNullOrWhiteSpace(cr.Argument))
                    {
                        var originalArgument = cr.Argument;
                        var replacedArgument = ReplaceContractResultPlaceholders(cr.Argument, payload);
                        resolvedArguments[cr] = replacedArgument;
                        Logger.Info($"Replaced argument in CheckResult. Original: {originalArgument}, New: {replacedArgument}");
                    }
                    if (!string.IsNullOrWhiteSpace(cr.Summary))
                    {
                        var originalSummary = cr.Summary;
                        var replacedSummary = ReplaceContractResultPlaceholders(cr.Summary, payload);
                        resolvedSummaries[cr] = replacedSummary;
                        Logger.Info($"Replaced summary in CheckResult. Original: {originalSummary}, New: {replacedSummary}");
                    }
                });
            }
            else
            {
                Logger.Warn($"Workflow step '{step.Name}' does not have any check results defined.");
            }
            // 3. Check results and decide the next step or return the result
            WorkflowCheckResult? matchedCheck = null;
            if (step.CheckResults != null)
            {
                foreach (var cr in step.CheckResults)
                {
                    try
                    {
                        // The resolved argument is used first. The raw Argument is used when none
                        // was stored, and the payload is used when both are null.
                        var argument = resolvedArguments.TryGetValue(cr, out var resolvedArgument) ? resolvedArgument : cr.Argument;
                        // A check with a blank MatchRule or Expect matches without calling the
                        // checker, so it acts as a catch-all. The first match in list order wins.
                        if (string.IsNullOrWhiteSpace(cr.MatchRule) || string.IsNullOrWhiteSpace(cr.Expect) || ApplicableChecker.match(cr.MatchRule, argument ?? payload, cr.Expect))
                        {
                            matchedCheck = cr;
                            Logger.Info($"Matched CheckResult in workflow step '{step.Name}'. MatchRule: '{cr.MatchRule}', Argument: '{argument}', Expect: '{cr.Expect}'");
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A check that throws is logged and skipped, and the next check is tried.
                        Logger.Error($"Error occurred while processing CheckResult in workflow step '{step.Name}'. Exception: {ex}");
                    }
                }
            }
            if (matchedCheck != null)
            {
                var summary = resolvedSummaries.TryGetValue(matchedCheck, out var resolvedSummary) ? resolvedSummary : matchedCheck.Summary;
                // If specified, go to the next step
                if (!string.IsNullOrWhiteSpace(matchedCheck.Next))
                {
                    // The first step with that name is used. An unknown name falls through to the
                    // summary return below instead of failing.
                    var nextStep = workflowSteps.FirstOrDefault(s => s.Name == matchedCheck.Next);
                    if (nextStep != null)
                    {
                        Logger.Info($"Proceeding to next workflow step '{nextStep.Name}' as specified in CheckResult. Next: '{matchedCheck.Next}'");
                        // RecursiveCount is passed by ref, so every jump in the chain counts
                        // toward the single cap.
                        return ExecuteStep(nextStep, workflowSteps, toolName, progressToken, ref recursiveCount);
                    }
                }
                // If specified, wrap with raw result
                if (matchedCheck.ContractResult == true)
                {
                    Logger.Info($"Returning both summary and raw result for workflow step '{step.Name}'. Summary: '{summary}', Result: '{payload}'");
                    return SerializeUtil.ToJson(new
                    {
                        code = 0,
                        summary = summary,
                        result = payload
                    });
                }
                else
                {
                    //default return value
                    Logger.Info($"Returning summary result for workflow step '{step.Name}'. Summary: '{summary}'");
                    return SerializeUtil.ToJson(new
                    {
                        code = 0,
                        summary = summary ?? string.Empty
                    });
                }
            }
            // If nothing matched, just return the raw result from the contract
            Logger.Warn($"Workflow step '{step.Name}' did not match any check results. Returning raw result.");
            // With no match, the RPC result is returned unchanged, or an empty string if no
            // contract ran.
            return rawResult;
        }

        /// <summary>
        /// Replaces each &amp;CONTRACT_RESULT token with the whole payload or with a value selected
        /// from it. It then passes the text to
        /// MathExpressionEvaluator.EvaluateParenthesizedExpressionsOrOriginal and returns that
        /// output.
        /// </summary>
        private static string ReplaceContractResultPlaceholders(string source, string payload)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return source;
            }

            // The pattern takes .name segments (letters, digits, _ and -), each with optional [n]
            // indexes, as well as bare [n] indexes and one optional trailing dot. For
            // "&CONTRACT_RESULT.items[0].id", the path ".items[0].id" is looked up. In "count is
            // &CONTRACT_RESULT.count." the final period is matched too, giving the path ".count.".
            var replacedPayload = Regex.Replace(source, @"&CONTRACT_RESULT(?:\.[A-Za-z0-9_\-]+(?:\[\d+\])*|\[\d+\])*\.?", match =>
            {
                // With a blank payload, every token becomes empty text.
                if (string.IsNullOrWhiteSpace(payload))
                {
                    return string.Empty;
                }

                var token = match.Value;
                if (string.Equals(token, "&CONTRACT_RESULT", StringComparison.Ordinal) ||
                    string.Equals(token, "&CONTRACT_RESULT.", StringComparison.Ordinal))
                {
                    return payload;
                }

                var path = token.Substring("&CONTRACT_RESULT".Length);
                // A path that yields null is replaced with empty text.
                return SelectJSONPorperty.GetValue(payload, path) ?? string.Empty;
            });

            return MathExpressionEvaluator.EvaluateParenthesizedExpressionsOrOriginal(replacedPayload);
        }
    }
}
