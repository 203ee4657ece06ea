using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using GarneVel;
using GarneVel.RpcCommon;
using ServiceTests.Shared;
using WidgetShared;
using Xunit;

namespace ObnoRo.Tests
{
    /// <summary>
    /// Runs the widget host with the options 045 gives it and talks to it on its per-user endpoint. At its start it asks
    /// the service endpoint, served here behind the service's caller check, for the adaptive-modes group and whether the
    /// adaptive-modes addin is installed: the group the device filter drew for this machine and the installed addin's
    /// manifest are files of the test run.
    /// </summary>
    public class ObnoRoTests : IClassFixture<ObnoRoTests.Service>
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "obnoro-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string AmoManifest = Path.Combine(Root, "Evritra", "Vantage", "Addins", "EvritraAdaptiveModesAddin", "AddinManifest.xml");

        public sealed class Service : IDisposable
        {
            private readonly RpcServer _server;

            public Service()
            {
                Environment.SetEnvironmentVariable("ProgramData", Root);
                var hypothesis = Path.Combine(Root, "Evritra", "Vantage", "SystemData", "Hypothesis");
                Directory.CreateDirectory(hypothesis);
                File.WriteAllText(Path.Combine(hypothesis, "Hypothesis.json"), "{\"Choiceses\":{\"AdaptiveModes\":\"true\"}}");
                Directory.CreateDirectory(Path.GetDirectoryName(AmoManifest));
                File.WriteAllText(AmoManifest, "<AddinManifest name=\"EvritraAdaptiveModesAddin\" version=\"1.0.0.0\" />");
                _server = ServiceAddinHosts.ServeServiceEndpoint();
                Assert.NotNull(_server);
            }

            public void Dispose()
            {
                _server.Stop();
            }
        }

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

        [Fact]
        public void WithoutTheAdaptiveModesAddinItEndsAtOnce()
        {
            File.Move(AmoManifest, AmoManifest + ".off");
            try
            {
                Assert.True(Start("--StartByContractEnable --entry smbcontainerwidget").WaitForExit(30000));
            }
            finally
            {
                File.Move(AmoManifest + ".off", AmoManifest);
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
