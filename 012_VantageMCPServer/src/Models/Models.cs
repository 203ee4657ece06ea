/*
 * Defines the JSON shapes that a tool's workflow is read into, plus a small metric record. A
 * workflow is a list of steps. Each step may carry an RPC contract and an ordered list of check
 * results, and those checks decide what happens after the contract runs. The payload converter
 * accepts a contract payload written either as a JSON string or as a raw JSON object or array, and
 * it always stores the payload as text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;
using Evritra.VantageService.Utilities.LogUtil;

namespace VantageMCPServer.Models
{
    /// <summary>
    /// Pairs an event name with a payload object for the metrics sender. The payload is fixed at
    /// construction, but the name can still be set later.
    /// </summary>
    internal class MetricEvent
    {
        public string EventName { get; set; }
        public object EventData { get; }

        public MetricEvent(string eventName, object eventData)
        {
            EventName = eventName;
            EventData = eventData;
        }
    }

    /// <summary>
    /// One named workflow node. Steps reach each other through the "next" value of a matched check
    /// result, which is compared against this name.
    /// </summary>
    public class WorkflowStep
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("contract")]
        public WorkflowContract? Contract { get; set; }

        [JsonPropertyName("failedMessage")]
        public string? FailedMessage { get; set; }

        /// <summary>
        /// Order matters here, because the runner takes the first check that matches.
        /// </summary>
        [JsonPropertyName("checkResult")]
        public List<WorkflowCheckResult>? CheckResults { get; set; }

    }

    public class WorkflowContract
    {
        /// <summary>
        /// The runner serializes this class with these names, so the contract JSON it builds has
        /// the "contract", "command" and "payload" keys that the RPC call reads.
        /// </summary>
        [JsonPropertyName("contract")]
        public string? Contract { get; set; }

        [JsonPropertyName("command")]
        public string? Command { get; set; }

        [JsonPropertyName("payload")]
        [JsonConverter(typeof(WorkflowPayloadConverter))]
        public string? Payload { get; set; }
    }

    /// <summary>
    /// Turns any payload JSON value into a string on read, and writes the string back as a JSON
    /// string. A round trip therefore turns an object payload into escaped text, and the RPC call
    /// then takes its string branch.
    /// </summary>
    public class WorkflowPayloadConverter : JsonConverter<string>
    {
        private static readonly JsonSerializerOptions PayloadSerializeOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            try
            {
                using var doc = JsonDocument.ParseValue(ref reader);
                var payloadElement = doc.RootElement;

                // A string token yields its text unchanged. Any other kind, such as {"id":1}, is
                // re-serialized with indentation, which gives multi-line JSON text.
                if (payloadElement.ValueKind == JsonValueKind.String)
                {
                    return payloadElement.GetString() ?? string.Empty;
                }

                return System.Text.Json.JsonSerializer.Serialize(payloadElement, PayloadSerializeOptions);
            }
            catch (Exception e)
            {
                // If parsing fails, the warning is logged and the reader's current string value is
                // used instead.
                Logger.Warn($"Failed to parse payload as JSON, return it as string directly. Exception: {e}");
                return reader.GetString() ?? string.Empty;
            }
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
            => writer.WriteStringValue(value);
    }

    /// <summary>
    /// One candidate outcome of a step. MatchRule and Expect test Argument, or the step payload
    /// when Argument is absent. Next names the step to jump to, and ContractResult set to true adds
    /// the raw payload to the returned JSON.
    /// </summary>
    public class WorkflowCheckResult
    {
        [JsonPropertyName("matchRule")]
        public string? MatchRule { get; set; }

        [JsonPropertyName("expect")]
        public string? Expect { get; set; }

        [JsonPropertyName("argument")]
        public string? Argument { get; set; }

        [JsonPropertyName("contractResult")]
        public bool? ContractResult { get; set; }

        [JsonPropertyName("next")]
        public string? Next { get; set; }

        [JsonPropertyName("summary")]
        public string? Summary { get; set; }

        [JsonPropertyName("return")]
        public string? ReturnValue { get; set; }
    }
}
