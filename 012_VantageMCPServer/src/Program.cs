/*
 * Entry point of an MCP server that communicates over standard input and output. Unless developer
 * mode is active, it first requires the parent process's executable to pass code validation and
 * quits otherwise. It then builds a server whose tool-list handler filters tools by the connected
 * client's name and whose tool-call handler delegates to ToolsCall. The server runs until the
 * transport ends and is disposed in every case.
 */
namespace VantageMCPServer
{
    using ModelContextProtocol.Protocol;
    using ModelContextProtocol.Server;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using VantageMCPServer.Utils;

    using ProcessHelper = Evritra.VantageService.Utilities.ProcessUtil.ProcessHelper;
    using GarneVel.Utilities.CVHelper.Validation;

    internal class Program
    {
        /// <summary>
        /// Static so the handlers can read the client's name; it is assigned by McpServer.Create
        /// before RunAsync starts serving requests.
        /// </summary>
        public static McpServer server;
        static void Main(string[] args)
        {
            if (CvHelper.ShouldBypassCv())
            {
                Logger.Log("Bypassing CV checks as per configuration.");
            }
            else
            {
                // The executable of the process that launched this one is what gets validated, not
                // this server.
                string parentProcessFullPath = ProcessHelper.GetProcessFullPath(ProcessHelper.GetParentProcessId(Process.GetCurrentProcess().Id));

                string debugInfo;
                if (!CvHelper.IsAssemblyTrusted(parentProcessFullPath, out debugInfo))
                {
                    Logger.Error("Parent process is not trusted. Exiting VantageMCPServer.");
                    // Returning from Main ends the process before any MCP traffic is served; the
                    // reason goes only to the log.
                    return;
                }
            }

            // Blocks the synchronous Main on the async server loop.
            MainAsync(args).GetAwaiter().GetResult();
        }

        static async Task MainAsync(string[] args)
        {

            Logger.Log("Hello, Vantage MCP Server!" );

            var options = new McpServerOptions
            {
                ServerInfo = new Implementation
                {
                    Name = "VantageMCPServer",
                    Version = "1.0.0",
                },
                Handlers = new McpServerHandlers()
                {
                    ListToolsHandler = (request, cancellationToken) =>
                {
                    Logger.Log("Client requested tool list." + server?.ClientInfo?.Name);
                    // A missing client name is passed as an empty string.
                    var availableTools = VantageMCPServer.Utils.MCPConfigParser.GetAvailableTools(server?.ClientInfo?.Name ?? "");
                    return new ValueTask<ListToolsResult>(new ListToolsResult
                    {
                        Tools = availableTools
                    });

                },
                CallToolHandler = (request, cancellationToken) =>
                {
                    var toolsCall = new ToolsCall(request);
                    // resultText becomes the tool's text result when TryCallMCPTool succeeds;
                    // otherwise control falls through to the error result below.
                    if (toolsCall.TryCallMCPTool(out var resultText ,request.Params.ProgressToken))
                    { 
                        return new ValueTask<CallToolResult>(new CallToolResult
                        {
                            Content =


                                 new List<ContentBlock>
                                 {
                                        new TextContentBlock
                                        {
                                            Text = resultText
                                        }
                                 },

                        });
                    }

                    // Tool not supported
                    return new ValueTask<CallToolResult>(new CallToolResult
                    {
                        Content =
                             new List<ContentBlock>
                             {
                                new TextContentBlock
                                {
                                    // The tool name is placed between spaces before the localized
                                    // message, and IsError marks the result as a failure to the
                                    // client.
                                    Text = " "+ request.Params?.Name +" " + Localization.Rs("tool_not_support")
                                }
                             },
                        IsError = true
                    });

                },
                }
            };

            try
            {
                server = McpServer.Create(
                    new StdioServerTransport("VantageMCPServer"),
                    options);

                await server.RunAsync().ConfigureAwait(false);

            }
            finally
            {
                
                // Covers Create throwing before server was assigned.
                if (server is not null)
                {
                    await server.DisposeAsync();
                }
            }
        }

    }
}
