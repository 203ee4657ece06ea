/*
 * Appends a configured summary prompt to a tool's JSON object result.
 * TryAddSummaryAfterResultIfNeeded checks that the result is a JSON object and fetches the tool's
 * summary message from MCPConfigParser. TryAttachSummary then reads the numeric code to pick the
 * "succeed" or "failed" text and rewrites the object with a trailing summaryPrompt property. Any
 * failed step logs and returns false, leaving the ref result unchanged.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using Evritra.VantageService.Utilities;

namespace VantageMCPServer.Utils
{
    public class ResultSummary
    {
        /// <summary>
        /// Example: result {"code":0,"data":1} with summary {"succeed":"Done","failed":"Retry"}
        /// becomes {"code":0,"data":1,"summaryPrompt":"Done"}, while a code of 3 would pick
        /// "Retry".
        /// </summary>
        public static bool TryAddSummaryAfterResultIfNeeded(string toolName, ref string result)
        {
            if (string.IsNullOrWhiteSpace(result) || toolName == null)
            {
                LogUtil.Logger.Info($"TryAddSummaryAfterResultIfNeeded(): Result is empty or tool name is missing.");
                return false;
            }

            if (!IsValidJsonObject(result))
            {
                LogUtil.Logger.Info($"Result is not a valid JSON object.");
                return false;
            }

            if (!MCPConfigParser.TryGetSummaryMessage(toolName, out var summaryMessage))
            {
                LogUtil.Logger.Info($"Summary message not found for tool: {toolName}");
                return false;
            }

            if (!TryAttachSummary(result, summaryMessage, out var updatedResult))
            {
                LogUtil.Logger.Info($"Failed to attach summary for tool: {toolName}");
                return false;
            }

            // result is assigned only here, after every check has passed.
            result = updatedResult;
            return true;
        }

        private static bool TryAttachSummary(string result, JsonElement summaryMessage, out string updatedResult)
        {
            updatedResult = string.Empty;

            try
            {
                // The result is parsed again here because the document from IsValidJsonObject was
                // disposed after its check.
                using var document = JsonDocument.Parse(result);
                var root = document.RootElement;
                if (!TryGetIsSuccess(root, out var isSuccess))
                {
                    return false;
                }
                if (!TryGetSummaryText(summaryMessage, isSuccess, out var summaryText))
                {
                    return false;
                }

                updatedResult = AppendSummary(root, summaryText);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static bool TryGetIsSuccess(JsonElement resultElement, out bool isSuccess)
        {
            isSuccess = false;

            if (!resultElement.IsObject())
            {
                return false;
            }

            // A missing or non-numeric code means success cannot be decided, so no summary is
            // added.
            if (!resultElement.TryGetProperty("code", out var codeElement))
            {
                return false;
            }

            if (!codeElement.IsNumber())
            {
                return false;
            }

            // Zero means success and any other integer means failure; GetInt32 needs an integral
            // value that fits in Int32.
            isSuccess = codeElement.GetInt32() == 0;
            return true;
        }

        private static bool TryGetSummaryText(JsonElement summaryMessage, bool isSuccess, out string summaryText)
        {
            summaryText = string.Empty;

            if (!summaryMessage.IsObject())
            {
                LogUtil.Logger.Info($"Summary message is not a valid JSON object.");
                return false;
            }

            var summaryPropertyName = isSuccess ? "succeed" : "failed";
            if (!summaryMessage.TryGetProperty(summaryPropertyName, out var summaryTextElement))
            {
                LogUtil.Logger.Info($"Summary message does not contain key: {summaryPropertyName}");
                return false;
            }

            if (!summaryTextElement.IsString())
            {
                LogUtil.Logger.Info($"Summary element is not a string.");
                return false;
            }

            summaryText = summaryTextElement.GetString();
            LogUtil.Logger.Info($"Summary text retrieved: {summaryText}");
            // Text that is present but blank counts as no summary, so false is returned after the
            // log line.
            return !string.IsNullOrWhiteSpace(summaryText);
        }

        private static string AppendSummary(JsonElement resultElement, string summaryText)
        {
            using var memoryStream = new MemoryStream();
            var writerOptions = new JsonWriterOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            using (var writer = new Utf8JsonWriter(memoryStream, writerOptions))
            {
                writer.WriteStartObject();

                // The original properties are copied in order and summaryPrompt is written last;
                // an existing summaryPrompt is copied too, so the output would then hold that name
                // twice.
                foreach (var property in resultElement.EnumerateObject())
                {
                    property.WriteTo(writer);
                }

                writer.WriteString("summaryPrompt", summaryText);
                writer.WriteEndObject();
            }

            // The writer is disposed before ToArray, which flushes its buffered bytes into the
            // stream.
            return System.Text.Encoding.UTF8.GetString(memoryStream.ToArray());
        }

        private static bool IsValidJsonObject(string content)
        {
            try
            {
                using var document = JsonDocument.Parse(content);
                return document.RootElement.IsObject();
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
