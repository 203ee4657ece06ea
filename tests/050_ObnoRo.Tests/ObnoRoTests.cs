using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using GarneVel;
using WidgetShared;
using Xunit;

namespace ObnoRo.Tests
{
    /// <summary>
    /// Runs the widget host with the options 045 gives it and talks to it on its per-user endpoint.
    /// </summary>
    public class ObnoRoTests
    {
        private static readonly string ExePath = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(typeof(ObnoRoTests).Assembly.Location), "../../../../050_ObnoRo/bin/Debug/ObnoRo/ObnoRo.exe"));

        private static Process Start(string arguments)
        {
            bool display = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
            var info = new ProcessStartInfo(display ? "mono" : "xvfb-run", (display ? string.Empty : "-a mono ") + $"\"{ExePath}\" {arguments}")
            {
                UseShellExecute = false,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        private static Response Send(string contract, string command, string payload = null) =>
            Response.FromJson(new RpcClient(AddinConstant.EvritraWidgetHostRpcEndPoint).MakeRequest(new Request { Contract = contract, Command = command, Payload = payload }.ToJson()));

        [Fact]
        public void OpensOnItsEntryTakesEventsAndQuitsOnRequest()
        {
            var host = Start("--StartByContractEnable --entry smbcontainerwidget");
            try
            {
                var reply = Send("ObnoRo", "Baiying.ThemeUpdated", "{\"dark\":true}");
                for (int i = 0; i < 30 && reply.ErrorCode == 1722; i++)
                {
                    Thread.Sleep(1000);
                    reply = Send("ObnoRo", "Baiying.ThemeUpdated", "{\"dark\":true}");
                }

                Assert.Equal(0, reply.ErrorCode);
                Assert.Equal(404, Send("ObnoRo.Other", "Anything").ErrorCode);

                Assert.Equal(0, Send("EvritraWidgetHostController", "Quit").ErrorCode);
                Assert.True(host.WaitForExit(30000));
            }
            finally
            {
                if (!host.HasExited)
                {
                    host.Kill();
                }
            }
        }

        [Theory]
        [InlineData("--StartByContractEnable")]
        [InlineData("--StartByContractEnable --entry nosuchwidget")]
        public void WithoutAnEntryOrItsUiItEndsAtOnce(string arguments)
        {
            var host = Start(arguments);
            Assert.True(host.WaitForExit(30000));
        }
    }
}
