using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using VantageMCPServer.Utils;
using Xunit;

namespace VantageMCPServer.Tests
{
    /// <summary>
    /// tools/list and tools/call as the server's handlers run them (MCPConfigParser, ToolsCall, WorkflowRunner,
    /// ApplicableChecker) on the shipped consumer tool configs, with the service answering the contract requests.
    /// </summary>
    [Collection("service")]
    public class McpToolTests
    {
        private static readonly McpServer Server =
            McpServer.Create(new StreamServerTransport(new MemoryStream(), new MemoryStream(), "tests"), new McpServerOptions());

        public McpToolTests(ServiceFixture service)
        {
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        }

        private static string Call(string tool, params (string Name, string Value)[] arguments)
        {
            var request = new RequestContext<CallToolRequestParams>(Server, new JsonRpcRequest { Method = RequestMethods.ToolsCall })
            {
                Params = new CallToolRequestParams
                {
                    Name = tool,
                    Arguments = arguments.ToDictionary(a => a.Name, a => JsonSerializer.SerializeToElement(a.Value))
                }
            };
            Assert.True(new ToolsCall(request).TryCallMCPTool(out var result, null), result);
            return result;
        }

        private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

        private static string Backlight() =>
            Json(Json(Call("get_keyboard_backlight")).GetProperty("result").GetString())
                .GetProperty("settingList").GetProperty("setting")[1].GetProperty("value").GetString();

        /// <summary>
        /// Lists the tools until the dynamic one has been found applicable in the background (as the client does on
        /// tools/list_changed).
        /// </summary>
        internal static List<Tool> ListUntilDynamicToolIsAdded()
        {
            var timer = Stopwatch.StartNew();
            while (timer.Elapsed < TimeSpan.FromSeconds(30))
            {
                var tools = MCPConfigParser.GetAvailableTools("tests");
                if (tools.Any(t => t.Name == "brighten_keyboard_backlight"))
                {
                    return tools;
                }

                Thread.Sleep(100);
            }

            throw new TimeoutException("the dynamic tool was never added");
        }

        [Fact]
        public void ToolListHoldsTheApplicableToolsLocalisedAndTheDynamicOneOnceChecked()
        {
            var tools = ListUntilDynamicToolIsAdded();

            Assert.Equal(new[] { "get_keyboard_backlight", "set_keyboard_backlight", "brighten_keyboard_backlight" }, tools.Select(t => t.Name));
            Assert.Equal("Makes the keyboard backlight one level brighter.", tools[2].Description);
            var set = tools[1];
            Assert.StartsWith("Sets the keyboard backlight level. This tool needs the user's confirmation", set.Description);
            var properties = set.InputSchema.GetProperty("properties");
            Assert.Equal("The level: Off, Level_1, Level_2 or Auto.", properties.GetProperty("level").GetProperty("description").GetString());
            Assert.True(properties.TryGetProperty("auk", out _));
            Assert.Empty(MCPConfigParser.GetAvailableTools(""));
        }

        [Fact]
        public void ContractToolAnswersWithTheServiceReplyAndTheSummaryPrompt()
        {
            MCPConfigParser.GetAvailableTools("tests");

            var result = Json(Call("get_keyboard_backlight"));

            Assert.Equal(0, result.GetProperty("code").GetInt32());
            Assert.Contains("KeyboardBacklightStatus", result.GetProperty("result").GetString());
            Assert.Equal("Tell the user the current keyboard backlight level in plain words.", result.GetProperty("summaryPrompt").GetString());
        }

        [Fact]
        public void ConfirmedToolRunsOnlyWithTheConfirmationCodeItAskedFor()
        {
            MCPConfigParser.GetAvailableTools("tests");
            Call("set_keyboard_backlight", ("level", "Off"), ("auk", ConfirmationCode("Off")));
            Assert.Equal("Off", Backlight());

            var refused = Json(Call("set_keyboard_backlight", ("level", "Level_2"), ("auk", "set_keyboard_backlight_00000")));

            var summary = refused.GetProperty("summary").GetString();
            Assert.Contains("The keyboard backlight will be changed. Enter [yes]", summary);
            Assert.Contains("\"" + ConfirmationCode("Level_2") + "\"", summary);
            Assert.Equal("Off", Backlight());
            var done = Json(Call("set_keyboard_backlight", ("level", "Level_2"), ("auk", ConfirmationCode("Level_2"))));
            Assert.Equal(0, done.GetProperty("code").GetInt32());
            Assert.Equal("Level_2", Backlight());
        }

        /// <summary>
        /// The code the refusal names: read from the refusal itself, as the client would.
        /// </summary>
        private static string ConfirmationCode(string level)
        {
            var summary = Json(Call("set_keyboard_backlight", ("level", level))).GetProperty("summary").GetString();
            var start = summary.IndexOf("\"set_keyboard_backlight_", StringComparison.Ordinal) + 1;
            return summary.Substring(start, summary.IndexOf('"', start) - start);
        }

        [Fact]
        public void WorkflowToolStepsTheBacklightUpUntilItIsBrightest()
        {
            ListUntilDynamicToolIsAdded();
            Call("set_keyboard_backlight", ("level", "Off"), ("auk", ConfirmationCode("Off")));

            Assert.Equal("The keyboard backlight is now at level 1.", Json(Call("brighten_keyboard_backlight")).GetProperty("summary").GetString());
            Assert.Equal("Level_1", Backlight());
            Assert.Equal("The keyboard backlight is now at level 2, its brightest.", Json(Call("brighten_keyboard_backlight")).GetProperty("summary").GetString());
            Assert.Equal("The keyboard backlight is already at its brightest level.", Json(Call("brighten_keyboard_backlight")).GetProperty("summary").GetString());
            Assert.Equal("Level_2", Backlight());
        }

        [Fact]
        public void WorkflowStepRevisitedThroughALoopChecksTheNewResult()
        {
            const string set = @"{ ""contract"": ""SystemManagement.Keyboard"", ""command"": ""Set-Backlight"", ""payload"": { ""settingList"": [ { ""setting"": [ { ""key"": ""KeyboardBacklightStatus"", ""value"": ""{0}"" } ] } ] } }";
            var config = @"[ { ""toolName"": ""raise_to_brightest"", ""description"": ""test"", ""workflow"": [
                { ""name"": ""start"", ""contract"": " + set.Replace("{0}", "Off") + @", ""checkResult"": [ { ""next"": ""read"" } ] },
                { ""name"": ""read"", ""contract"": { ""contract"": ""SystemManagement.Keyboard"", ""command"": ""Get-Backlight"" },
                  ""checkResult"": [
                    { ""matchRule"": ""equal"", ""argument"": ""&CONTRACT_RESULT.settingList.setting[1].value"", ""expect"": ""Level_2"", ""summary"": ""brightest"" },
                    { ""next"": ""raise"" } ] },
                { ""name"": ""raise"", ""contract"": " + set.Replace("{0}", "Level_2") + @", ""checkResult"": [ { ""next"": ""read"" } ] } ] } ]";
            Assert.Single(MCPConfigParser.LoadAllToolsByConfig(config, "tests"));

            Assert.Equal("brightest", Json(Call("raise_to_brightest")).GetProperty("summary").GetString());
        }

        [Fact]
        public void WorkflowChecksResultsInOrderFillsSelectorsAndArithmeticAndStopsOnAFailedStep()
        {
            const string config = @"[
              { ""toolName"": ""capability_summary"", ""description"": ""test"", ""workflow"": [
                { ""name"": ""read"", ""contract"": { ""contract"": ""SystemManagement.Keyboard"", ""command"": ""Get-Capability"" },
                  ""checkResult"": [
                    { ""matchRule"": ""equal"", ""argument"": ""&CONTRACT_RESULT.capabilityList.Items[0].value"", ""expect"": ""False"", ""summary"": ""none"" },
                    { ""matchRule"": ""regex"", ""argument"": ""&CONTRACT_RESULT.capabilityList.Items[1].key"", ""expect"": ""^Auto"",
                      ""summary"": ""&CONTRACT_RESULT.capabilityList.Items[0].key=&CONTRACT_RESULT.capabilityList.Items[0].value, modes: (1 + abs(2 - 3))"" } ] } ] },
              { ""toolName"": ""broken_step"", ""description"": ""test"", ""workflow"": [
                { ""name"": ""read"", ""contract"": { ""contract"": ""SystemManagement.Keyboard"", ""command"": ""Get-Nothing"" },
                  ""failedMessage"": ""no such reading"", ""checkResult"": [ { ""summary"": ""never"" } ] } ] } ]";
            Assert.Equal(2, MCPConfigParser.LoadAllToolsByConfig(config, "tests").Count);

            var summary = Json(Call("capability_summary"));
            var broken = Json(Call("broken_step"));

            Assert.Equal("KeyboardBacklightControl=True, modes: 2", summary.GetProperty("summary").GetString());
            Assert.Equal(404, broken.GetProperty("code").GetInt32());
            Assert.EndsWith(", no such reading", broken.GetProperty("error").GetString());
        }
    }
}
