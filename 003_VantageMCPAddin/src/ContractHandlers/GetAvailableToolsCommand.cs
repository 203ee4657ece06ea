/*
 * Answers the Get-AvailableTools command by passing the request payload to
 * MCPConfigParser.LoadAllTools and returning only the tool names, serialized as a JSON string
 * array, in a success response.
 */
using Evritra.VantageService.Utilities.Contract;
using ModelContextProtocol.Protocol;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VantageMCPServer.Utils;


namespace VantageMCPAddin.ContractHandlers
{
    internal class GetAvailableToolsCommand
    {
        /// <summary>
        /// Serializes the list with Newtonsoft's JsonSerializer, so a list of "a" and "b" comes
        /// back as the text ["a","b"].
        /// </summary>
        private static string ToJson(List<string> obj)
        {
            StringWriter textWriter = new StringWriter();
            using (JsonWriter jsonWriter = new JsonTextWriter(textWriter))
            {
                JsonSerializer ser = new JsonSerializer();
                ser.Serialize(textWriter, obj);
            }
            return textWriter.ToString();
        }
        // This defines the way you process the request and send the response
        // for command "Get-AvailableTools" for the
        // contract "VantageMCP"
        public static Response Handle(Request request, Action<Response> progressCallback = null)
        {
            // The payload is handed over unchanged, and the tool objects are reduced to their Name
            // values before serializing.
            var tools = MCPConfigParser.LoadAllTools(request.Payload);
           return new Response
            {
                Type = ResponseType.Success,
                Payload = ToJson(tools.Select(t => t.Name).ToList())
            };
        }
    }
}
