using System;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.VantageService;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using GarneVel.RpcCommon;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ServiceTests.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceSettingsHeartbeatAddin.Tests
{
    /// <summary>
    /// The heartbeat addin as its host loads it. Its scheduled run asks the service endpoint, served here behind the
    /// service's caller check, which forwards to the BIOS assistant (021), the keyboard manager (010) and the telemetry
    /// addin (018) in addin hosts started as the service starts them; the telemetry addin uploads to the telemetry server stand-in. Service data
    /// (the hypothesis groups drawn for this machine) and the BIOS (WMI stand-in) are files of the test run.
    /// </summary>
    public class HeartbeatAddinTests
    {
        private const string Endpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "dsh-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string Received = Path.Combine(Root, "telemetry-server");
        private static readonly IAddin Addin = Load();

        private static IAddin Load()
        {
            Environment.SetEnvironmentVariable("ProgramData", Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
            File.Delete(Environment.GetEnvironmentVariable("WMI_DEVICE_STATE"));
            // The device filter drew the advanced-toolkit group for this machine (the BIOS features are collected) and
            // the file-assistant group (the tag is set).
            var hypothesis = Path.Combine(Root, "Evritra", "Vantage", "SystemData", "Hypothesis");
            Directory.CreateDirectory(hypothesis);
            File.WriteAllText(Path.Combine(hypothesis, "Hypothesis.json"), "{\"Choiceses\":{\"AdvancedToolkit\":\"true\",\"FileAssistantTag\":\"true\"}}");
            return GarneVel.AddinHost.AddinHost.LoadAddin("DeviceSettingsHeartbeatAddin", typeof(AddinEntry).Assembly.Location);
        }

        private static Response Send(string contract, string command, string payload = null) =>
            Addin.HandleRequest(new Request { Contract = contract, Command = command, Payload = payload, CancelEventHandle = new ManualResetEvent(false) }, null);

        private static void Upload()
        {
            var upload = new Request { Contract = "Vantage.Telemetry", Command = "ActiveUploading", Payload = "{}" }.ToJson();
            new MessageDispatcher(new ManualResetEventSlim(false), (uint)System.Diagnostics.Process.GetCurrentProcess().Id).HandleRequest(upload, null, out _);
        }

        [Fact]
        public void FileAssistantTagIsSetAndDeletedOnRequest()
        {
            var enabled = Send("DeviceSettingsHeartbeat.FileAssistantTag", "Enable-FileAssistantTag");
            Assert.Equal("{\"FileAssistantTag\":true}", enabled.Payload);
            Assert.Equal("1", Device.Tag.DeviceTags["FileAssistant"]);

            Assert.Equal("{\"FileAssistantTag\":false}", Send("DeviceSettingsHeartbeat.FileAssistantTag", "Delete-FileAssistantTag").Payload);
            Assert.False(Device.Tag.DeviceTags.ContainsKey("FileAssistant"));

            Assert.Equal(404, Send("DeviceSettingsHeartbeat.FileAssistantTag", "Enable-Other").ErrorCode);
        }

        [Fact]
        public void PowerAndYogaModeChangesAreKeptForTheEngagementData()
        {
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra", "Vantage", "AddinData",
                "DeviceSettingsHeartbeatAddin", "UserEngagementData");
            Addin.OnCustomEvents(new Event { Name = "PowerStatusChangeEvent" });
            Assert.Contains("\"PowerSource\":\"AC\"", File.ReadAllText(Path.Combine(data, "power.json")));

            // Tablet mode (2) is timed from its change until the next one.
            Func<string, string, RegistryChangeEventArgs> mode = (from, to) =>
                new RegistryChangeEventArgs { KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\MoccaMode", ValueName = "Mode", OldValue = from, NewValue = to };
            Addin.OnRegistryChange(mode("1", "2"));
            Addin.OnRegistryChange(mode("2", "3"));
            string yoga = null;
            for (var i = 0; i < 50 && (yoga == null || !yoga.Contains("\"2\"")); i++)
            {
                Thread.Sleep(100);
                yoga = File.Exists(Path.Combine(data, "yogamode.json")) ? File.ReadAllText(Path.Combine(data, "yogamode.json")) : null;
            }

            Assert.Contains("\"2\":", yoga);
        }

        [Fact]
        public void ScheduledRunAsksTheAddinsAndHandsTheMetricsToTelemetry()
        {
            // Metrics are on for the companion app and the Baiying app, which is installed; no heartbeat ran today.
            using (var toggles = Registry.CurrentUser.CreateSubKey(@"Software\Evritra\Metrics"))
            {
                toggles.SetValue("baiying", "1");
                toggles.SetValue("com.evritra.companion", "1");
            }
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (machine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB5A9}_is1"))
            using (var policy = machine.CreateSubKey(@"SOFTWARE\Policies\Evritra\Metrics"))
            {
                policy.SetValue("AllowMetrics", "1");
            }
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Evritra\VantageService\AddinData\DeviceSettingsHeartbeatAddin", false);
            // A run of an earlier day, while the service endpoint was down.
            var schedule = new Event { Name = "ScheduleEvent", EventArgs = new ScheduleEventArgs { TaskName = "DeviceSettingsHeartbeat" }.ToJson() };
            new GarneVel.AddinHost.AddinHost(Addin).Handle(new Request { Contract = "GarneVel.EventHub", Command = "EventRecieved", Payload = schedule.ToJson() });
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Evritra\VantageService\AddinData\DeviceSettingsHeartbeatAddin", false);
            Send("DeviceSettingsHeartbeat.FileAssistantTag", "Delete-FileAssistantTag");

            var server = ServiceAddinHosts.ServeServiceEndpoint();

            Assert.NotNull(server);
            // One telemetry server port per machine too.
            for (var i = 0; ; i++)
            {
                try
                {
                    new TelemetryServer.TelemetryServer("http://localhost:18950/ludp/", Received).Start();
                    break;
                }
                catch (System.Net.Sockets.SocketException) when (i < 240)
                {
                    Thread.Sleep(500);
                }
            }

            var hostExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarneVel.AddinHost.exe");
            var hosts = new[]
            {
                ServiceAddinHosts.Start(hostExe, "SelveZo", typeof(SelveZo.Entry.AddinEntry).Assembly.Location, "Bios.Assistant", 0),
                ServiceAddinHosts.Start(hostExe, "GenericPRCTelemetryAddin", typeof(GenericPRCTelemetryAddin.AddinEntry).Assembly.Location, "Vantage.Telemetry", 0),
                ServiceAddinHosts.Start(hostExe, "ThinkKBDAddin", typeof(ThinkKBDAddin.Entry.AddinEntry).Assembly.Location, "KBDManagerHandler", 0),
            };
            // The BIOS assistant serves the Fn/Ctrl swap too.
            SubscriptionManager.UpdateAddinMap(new AddinManifest { Name = "SelveZo", Version = "1.0.0.0", Contracts = new[] { new AddinContract { Name = "Bios.Assistant" }, new AddinContract { Name = "SystemManagement.FnCtrlSwap" } } });
            try
            {
                // Events another run left stored in the telemetry addin's database go out first.
                Upload();
                Thread.Sleep(2000);
                Array.ForEach(Directory.Exists(Received) ? Directory.GetFiles(Received) : new string[0], File.Delete);

                new GarneVel.AddinHost.AddinHost(Addin).Handle(new Request { Contract = "GarneVel.EventHub", Command = "EventRecieved", Payload = schedule.ToJson() });

                string package = null;
                for (var i = 0; i < 20 && package == null; i++)
                {
                    Upload();
                    Thread.Sleep(1000);
                    package = Directory.Exists(Received) ? Directory.GetFiles(Received).Select(File.ReadAllText).FirstOrDefault(p => p.Contains("DeviceSettingsHeartbeat.Vantage")) : null;
                }

                Assert.True(Device.Tag.DeviceTags.ContainsKey("FileAssistant"));
                Assert.NotNull(package);
                // The BIOS assistant's I/O switches and Fn/Ctrl swap, as the WMI stand-in's BIOS holds them.
                var settings = JObject.Parse(package)["events"].First(e => (string)e["e_name"] == "DeviceSettings")["e_data"]["settings_list"];
                Assert.Equal("Enable", (string)settings.Single(s => (string)s["name"] == "Features.HardwareSettings.Advancedsettings.IOControl.USBPortAccess")["value"]);
                Assert.Equal("Off", (string)settings.Single(s => (string)s["name"] == "Features.HardwareSettings.Input.IdeaFnCtrlSwap.Status")["value"]);
            }
            finally
            {
                server.Stop();
                foreach (var host in hosts.Where(h => h?.ProcessId != null))
                {
                    System.Diagnostics.Process.GetProcessById(host.ProcessId.Value).Kill();
                }

                using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    machine.DeleteSubKeyTree(@"SOFTWARE\Policies\Evritra\Metrics", false);
                    machine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{8465B8DC-186B-4A1E-BFE2-AECE1E9BB5A9}_is1", false);
                }
                using (var toggles = Registry.CurrentUser.CreateSubKey(@"Software\Evritra\Metrics"))
                {
                    toggles.DeleteValue("baiying", false);
                    toggles.DeleteValue("com.evritra.companion", false);
                }
            }
        }
    }
}
