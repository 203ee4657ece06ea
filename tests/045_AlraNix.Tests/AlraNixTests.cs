using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using GarneVel.RpcCommon;
using Newtonsoft.Json.Linq;
using WidgetShared;
using WidgetShared.Utilities;
using Xunit;

namespace AlraNix.Tests
{
    /// <summary>
    /// Drives BaiyingWidget through HandleRequest on the addin the host finds in AlraNix.dll; a pipe server on the
    /// per-user widget host endpoint stands where ObnoRo would listen.
    /// </summary>
    [Collection("widget")]
    public class AlraNixTests
    {
        private static readonly IAddin Addin = GarneVel.AddinHost.AddinHost.LoadAddin("AlraNix", typeof(Entry.AddinEntry).Assembly.Location);

        /// <summary>
        /// Serves the widget host endpoint while the action runs (the host is ObnoRo's, so held only that long);
        /// returns the one request that reached it.
        /// </summary>
        private static Request HostRequestDuring(System.Action action)
        {
            var requests = new BlockingCollection<Request>();
            var server = new RpcServer(AddinConstant.EvritraWidgetHostRpcEndPoint);
            server.Start((string request, out string response, uint pid) =>
            {
                requests.Add(Request.FromJson(request));
                response = new Response { Type = ResponseType.Final }.ToJson();
                return true;
            });
            try
            {
                action();
                Assert.True(requests.TryTake(out var received, 10000));
                return received;
            }
            finally
            {
                server.Stop();
            }
        }

        private static Response Send(string command, string payload = null) =>
            Addin.HandleRequest(new Request { Contract = "BaiyingWidget", Command = command, Payload = payload, CancelEventHandle = new ManualResetEvent(false) }, null);

        [Fact]
        public void DisableAndTheShellsExitAskTheHostToQuit()
        {
            var request = HostRequestDuring(() => Assert.Equal(0, Send("Disable").ErrorCode));
            Assert.Equal("EvritraWidgetHostController", request.Contract);
            Assert.Equal("Quit", request.Command);

            request = HostRequestDuring(() => Addin.OnProcMonEvent(new ProcessMonitorEventArgs { ProcessFullPath = @"C:\Program Files\ElbeVo\ElbeVo.exe", Trigger = ProcMonitorTrigger.Exit }));
            Assert.Equal("Quit", request.Command);
        }

        [Fact]
        public void CustomEventsReachTheHostUnderContractObnoRo()
        {
            var request = HostRequestDuring(() => Addin.OnCustomEvents(new Event { Name = "Baiying.ThemeUpdated", EventArgs = "{\"dark\":true}" }));
            Assert.Equal("ObnoRo", request.Contract);
            Assert.Equal("Baiying.ThemeUpdated", request.Command);
            Assert.Equal("{\"dark\":true}", request.Payload);
        }

        [Fact]
        public void EnableAndRelaunchRefuseAHostThatIsNotSigned()
        {
            Directory.CreateDirectory(PathUtil.GetWidgetHostDir());
            File.WriteAllText(PathUtil.GetWidgetHostExePath(), "not a signed program");

            Assert.Equal(1, Send("Enable").ErrorCode);
            Assert.Equal(1, Send("Relaunch").ErrorCode);
            new LocalSettingsManager().SetStatus(LocalEnum.WidgetStatus.Closed);
            Assert.Equal("false", (string)JObject.Parse(Send("Get-BaiyingWidgetStatus").Payload)["IsRunning"]);
        }

        [Fact]
        public void AutoStartupIsReadBackAsSet()
        {
            Assert.Equal(0, Send("Set-AutoStartup", "{\"Enable\":true}").ErrorCode);
            Assert.True((bool)JObject.Parse(Send("Get-AutoStartup").Payload)["AutoStartup"]);
            Send("Set-AutoStartup", "{\"Enable\":false}");
            Assert.False((bool)JObject.Parse(Send("Get-AutoStartup").Payload)["AutoStartup"]);
            Assert.Equal(1, Send("Set-AutoStartup", "not json").ErrorCode);
        }

        [Fact]
        public void WidgetHostStatusIsReadBackAsWrittenAndSharedWithTheHost()
        {
            Send("Write-WidgetHostStatus", "{\"Key\":\"TopMost\",\"Value\":\"1\"}");
            new LocalSettingsManager().SetStatus(LocalEnum.WidgetStatus.Opened);

            var settings = JObject.Parse(Send("Read-WidgetHostStatus", "{\"Keys\":[\"TopMost\",\"WidgetHostStatus\"]}").Payload)["Settings"];
            Assert.Equal("1", (string)settings[0]["Value"]);
            Assert.Equal("Opened", (string)settings[1]["Value"]);
            new LocalSettingsManager().SetStatus(LocalEnum.WidgetStatus.Closed);
        }

        [Fact]
        public void CapabilityNeedsTheDeviceAndTheEntrysUiPackage()
        {
            Assert.Equal("false", Send("Get-BaiyingWidgetCapability").Payload);
            Assert.False((bool)JObject.Parse(Send("Get-BaiyingWidgetCapabilityEx", "{\"Entry\":\"nosuchwidget\"}").Payload)["IsAvailable"]);

            var ui = Path.Combine(PathUtil.GetWidgetHostDir(), "UI");
            Directory.CreateDirectory(ui);
            File.Delete(Path.Combine(ui, "wui-testwidget.zip"));
            using (var zip = ZipFile.Open(Path.Combine(ui, "wui-testwidget.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntry("wui-testwidget/index.html");
            }

            var capability = JObject.Parse(Send("Get-BaiyingWidgetCapabilityEx", "{\"Entry\":\"testwidget\"}").Payload);
            Assert.True((bool)capability["IsAvailable"]);
            Assert.Equal(1, (int)capability["SupportMode"]);
        }

        [Fact]
        public void RegisterTriggersNeedTheSharedKeyAndUnknownCommandsAre404()
        {
            Assert.Equal(1, Send("TriggerRegisterSpecificEvent", "{\"Key\":\"other\"}").ErrorCode);
            Assert.Equal(0, Send("TriggerRegisterSpecificEvent", "{\"Key\":\"" + AddinConstant.TriggerRegisterSpecificEventkey + "\"}").ErrorCode);
            Assert.Equal(404, Send("No-Such-Command").ErrorCode);
        }
    }
}
