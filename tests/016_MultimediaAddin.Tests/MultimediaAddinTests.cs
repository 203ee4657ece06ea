using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using GarneVel.RpcCommon;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MultimediaAddin.Tests
{
    /// <summary>
    /// Drives the contracts of MultimediaAddin through HandleRequest and its On* events on the addin the host finds
    /// in MultimediaAddin.dll; the devices are the stand-ins in stubs/ over device-state files in a folder of the
    /// test's own, and the service is a pipe server on its endpoint that records what the addin sends it.
    /// </summary>
    public class MultimediaAddinTests : IDisposable
    {
        private static readonly string StateDir = Path.Combine(Path.GetTempPath(), "i17-multimedia-" + Guid.NewGuid().ToString("N"));

        private static readonly IAddin Addin = Load();

        private readonly BlockingCollection<Request> _service = new BlockingCollection<Request>();

        private readonly RpcServer _server = new RpcServer("8EEFA2E8-D033-4A08-A484-139C0B09371D");

        public MultimediaAddinTests()
        {
            Assert.True(_server.Start((string request, out string response, uint pid) =>
            {
                _service.Add(Request.FromJson(request));
                response = new Response().ToJson();
                return true;
            }));
        }

        public void Dispose() => _server.Stop();

        private static IAddin Load()
        {
            Environment.SetEnvironmentVariable("AUDIO_DEVICE_STATE", Path.Combine(StateDir, "audio-devices.ini"));
            Environment.SetEnvironmentVariable("DOLBY_AUDIO_STATE", Path.Combine(StateDir, "dolby-audio.json"));
            return GarneVel.AddinHost.AddinHost.LoadAddin("MultimediaAddin", typeof(Entry.AddinEntry).Assembly.Location);
        }

        private static Response Send(string contract, string command, string payload = null, Action<Response> progress = null) =>
            Addin.HandleRequest(new Request { Contract = contract, Command = command, Payload = payload }, progress);

        private static string SettingsPayload(params string[] keysAndValues) =>
            new JObject { ["SettingList"] = new JArray(new JObject { ["Setting"] = Pairs(keysAndValues) }) }.ToString();

        private static string Dictionary(params string[] keysAndValues) =>
            new JObject { ["keyValueList"] = new JArray(new JObject { ["item"] = Pairs(keysAndValues) }) }.ToString();

        private static JArray Pairs(string[] keysAndValues) =>
            new JArray(Enumerable.Range(0, keysAndValues.Length / 2).Select(i => new JObject { ["key"] = keysAndValues[2 * i], ["value"] = keysAndValues[2 * i + 1] }));

        private static Dictionary<string, string> Values(Response response, string list = "SettingList", string items = "Setting") =>
            JObject.Parse(response.Payload)[list][0][items].ToDictionary(s => (string)s["key"], s => (string)s["value"]);

        private static Dictionary<string, string> Items(Response response) => Values(response, "keyValueList", "item");

        /// <summary>
        /// The next request the service got with this command (others, such as events the addin fires, are passed).
        /// </summary>
        private Request Next(string command)
        {
            while (_service.TryTake(out var request, 5000))
            {
                if (request.Command == command)
                {
                    return request;
                }
            }

            return null;
        }

        [Fact]
        public void AudioProfileSetIsReadBackAndAChangeIsReportedToTheWatcher()
        {
            Assert.Equal("Games", Values(Send("SystemManagement.AudioProfile", "Set-AudioProfileState", SettingsPayload("CurrentAudioProfile", "Games")))["CurrentAudioProfile"]);
            var state = Values(Send("SystemManagement.AudioProfile", "Get-AudioProfileState"));
            Assert.Equal("True", state["IsAudioProfileEnabled"]);
            Assert.Equal("Games", state["CurrentAudioProfile"]);

            var reports = new BlockingCollection<Response>();
            var watch = Task.Run(() => Send("SystemManagement.AudioProfile", "Get-AudioProfileStateChange", SettingsPayload("Duration", "00:00:04"), reports.Add));
            Task.Delay(500).Wait();
            Send("SystemManagement.AudioProfile", "Set-AudioProfileState", SettingsPayload("CurrentAudioProfile", "Music"));
            Assert.True(reports.TryTake(out var report, 4000));
            Assert.Equal(ResponseType.Stage, report.Type);
            Assert.Equal("Music", Values(report)["CurrentAudioProfile"]);
            Assert.Equal(0, watch.Result.ErrorCode);
        }

        [Fact]
        public void DolbyConnectionBeatsUntilTheCompanionAppExits()
        {
            var beats = new BlockingCollection<Response>();
            var connection = Task.Run(() => Send("SystemManagement.AudioProfile", "Get-DolbyConnection", null, beats.Add));
            Assert.True(beats.TryTake(out var beat, 8000));
            Assert.Equal("Current progress 1", beat.Payload);
            Assert.Equal("DolbyConnection is already init", Send("SystemManagement.AudioProfile", "Get-DolbyConnection").Payload);

            Addin.OnProcMonEvent(new ProcessMonitorEventArgs
            {
                Trigger = ProcMonitorTrigger.Exit,
                ProcessFullPath = @"C:\Program Files\WindowsApps\EvritraCompanion\EvritraCompanion.exe",
                AppxPfn = "E046963F.EvritraCompanion_k1h2ywk1493x8",
            });
            Assert.True(connection.Wait(8000));
            Assert.Equal("Final result: 2", connection.Result.Payload);
        }

        [Fact]
        public void CleanSoundModeSetIsReadBack()
        {
            Assert.Equal("1", Values(Send("SystemManagement.CleanSound", "Set-AudioProfileState", SettingsPayload("CurrentAudioProfile", "Movie")))["ErrorCode"]);
            Assert.Equal("Movie", Values(Send("SystemManagement.CleanSound", "Get-AudioProfileState"))["CurrentAudioProfile"]);
        }

        [Fact]
        public void CameraPrivacyAndBlurSetAreReadBack()
        {
            Assert.Equal("On", Items(Send("SystemManagement.Camera", "Set-Camera-Privacy", Dictionary("Front", "On")))["FrontStatus"]);
            Assert.Equal("On", Items(Send("SystemManagement.Camera", "Get-Camera-Privacy", Dictionary("Location", "Front")))["Front"]);

            Assert.Equal("0", Items(Send("SystemManagement.Camera", "Set-CameraBGBlurSettings", Dictionary("CameraBGBlurEnabled", "1", "CameraBGBlurMode", "2")))["ErrorCode"]);
            var blur = Items(Send("SystemManagement.Camera", "Get-CameraBGBlurSettings"));
            Assert.Equal("1", blur["CameraBGBlurEnabled"]);
            Assert.Equal("2", blur["CameraBGBlurMode"]);
        }

        [Fact]
        public void MicrophoneSettingsSetAreReadBackAndUnknownValuesAreRefused()
        {
            var set = Values(Send("SystemManagement.Audio", "Set-MicrophoneSettings", SettingsPayload("CurrentMode", "OnlyMyVoice", "Microphone-KeyboardNoiseSuppression", "1")));
            Assert.Equal("0", set["ErrorCode"]);
            var read = Values(Send("SystemManagement.Audio", "Get-MicrophoneSettings"));
            Assert.Equal("OnlyMyVoice", read["CurrentMode"]);
            Assert.Equal("1", read["Microphone-KeyboardNoiseSuppression"]);

            var refused = Values(Send("SystemManagement.Audio", "Set-MicrophoneSettings", SettingsPayload("CurrentMode", "Karaoke", "Microphone-VoiceEffect", "7")));
            Assert.Equal("-1", refused["ErrorCode"]);
            Assert.Equal("OnlyMyVoice", refused["CurrentMode"]);
        }

        [Fact]
        public void AppScenarioFeatureStatusSetIsReadBack()
        {
            Assert.Equal("True", Values(Send("SystemManagement.AppScenario", "Set-FeatureStatus", SettingsPayload("FeatureStatus", "True")))["FeatureStatus"]);
            Assert.Equal("True", Values(Send("SystemManagement.AppScenario", "Get-FeatureStatus"))["FeatureStatus"]);
            Assert.Equal(-1, Send("SystemManagement.AppScenario", "Set-FeatureStatus", SettingsPayload("FeatureStatus", "maybe")).ErrorCode);
        }

        [Fact]
        public void HealthReportScheduleIsRegisteredListedRunAndDeleted()
        {
            var schedule = "{\"Type\":\"Weekly\",\"TriggerTime\":\"2026-12-14T09:00:00\",\"DaysOfWeek\":2}";
            Assert.Equal(0, Send("SystemManagement.SupportSchedule", "Set-HealthReportSchedule", schedule).ErrorCode);
            var register = Next("RegisterEvent");
            Assert.Contains("EvritraSupportHealthReportSchedule", register.Payload);
            Assert.Equal("Weekly", (string)JObject.Parse(Send("SystemManagement.SupportSchedule", "Get-HealthReportSchedule").Payload)["Type"]);

            Addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = "EvritraSupportHealthReportSchedule" });
            Assert.Equal("HealthReportSchedule", (string)JObject.Parse(Next("Queue-Message").Payload)["id"]);

            Assert.Equal(0, Send("SystemManagement.SupportSchedule", "Delete-HealthReportSchedule").ErrorCode);
            Assert.Contains("EvritraSupportHealthReportSchedule", Next("UnRegisterEvent").Payload);
            Assert.True(string.IsNullOrEmpty(Send("SystemManagement.SupportSchedule", "Get-HealthReportSchedule").Payload));
            Assert.Equal(-1, Send("SystemManagement.SupportSchedule", "Delete-HealthReportSchedule").ErrorCode);
        }

        [Fact]
        public void SupportDataRefreshTimeIsDrawnOnceAndKept()
        {
            var first = Send("SystemManagement.SupportSchedule", "Get-WarrantyInfoScheduleInfo").Payload;
            Assert.InRange((int)JObject.Parse(first)["MinuteOfDay"], 0, 24 * 60 - 1);
            Assert.Equal(first, Send("SystemManagement.SupportSchedule", "Get-WarrantyInfoScheduleInfo").Payload);
        }

        [Fact]
        public void BatteryToastIsScheduledAtLogonAndQueuedWhenItsTaskRuns()
        {
            Addin.OnSessionChange(new SessionChangeEventArgs { Trigger = SessionChangeTrigger.SessionLogon });
            Assert.Contains("EvritraBatteryPartSalesMonthlyToast", Next("RegisterEvent").Payload);

            Addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = "EvritraBatteryPartSalesMonthlyToast" });
            Assert.Equal("EvritraBatteryPartSalesMonthlyToast", (string)JObject.Parse(Next("Queue-Message").Payload)["id"]);
        }

        [Fact]
        public void BatteryInfoComesFromTheSystemBattery()
        {
            var battery = JObject.Parse(Send("SystemManagement.SupportSchedule", "Get-BatteryInfo").Payload);
            Assert.Equal("BatteryInformation", (string)battery["Capability"]);
            Assert.Equal("NoActivity", (string)battery["ChargeStatus"]);
            Assert.Equal(85, (int)battery["EstimatedChargeRemaining"]);
        }

        [Fact]
        public void UninstallRestoresTheDefaults()
        {
            // The companion is gone (other tests' runs register it in the machine's app repository).
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\E046963F.EvritraCompanion_10.2202.1.0_x64__k1h2ywk1493x8", false);
            Send("SystemManagement.AudioProfile", "Set-AudioProfileState", SettingsPayload("IsAudioProfileEnabled", "False", "CurrentAudioProfile", "Voip"));
            Send("SystemManagement.CleanSound", "Set-AudioProfileState", SettingsPayload("CurrentAudioProfile", "Games"));
            Send("SystemManagement.Camera", "Set-Camera-Privacy", Dictionary("Front", "On"));
            Send("SystemManagement.AppScenario", "Set-FeatureStatus", SettingsPayload("FeatureStatus", "True"));

            Addin.OnAppxDeploymentEvent(new AppxDeploymentEventArgs { Trigger = AppxDeploymentTrigger.Uninstall, AppxPfn = "E046963F.EvritraCompanion_k1h2ywk1493x8" });

            var dolby = Values(Send("SystemManagement.AudioProfile", "Get-AudioProfileState"));
            Assert.Equal("True", dolby["IsAudioProfileEnabled"]);
            Assert.Equal("Dynamic", dolby["CurrentAudioProfile"]);
            Assert.Equal("Music", Values(Send("SystemManagement.CleanSound", "Get-AudioProfileState"))["CurrentAudioProfile"]);
            Assert.Equal("Off", Items(Send("SystemManagement.Camera", "Get-Camera-Privacy", Dictionary("Location", "Front")))["Front"]);
            Assert.Equal("False", Values(Send("SystemManagement.AppScenario", "Get-FeatureStatus"))["FeatureStatus"]);
        }

        private static Response SendTo(string endpoint, string contract, string command) =>
            Response.FromJson(new GarneVel.RpcClient(endpoint).MakeRequest(new Request { Contract = contract, Command = command, Payload = "" }.ToJson()));

        /// <summary>
        /// Starts a host of its own on the addin, as the service would (on the given Dolby device state, else the tests'
        /// one), and hands back its first answer to the capability query once it serves.
        /// </summary>
        private static System.Diagnostics.Process StartHost(string endpoint, string dolbyState, out Response capability)
        {
            var start = new System.Diagnostics.ProcessStartInfo("mono",
                $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarneVel.AddinHost.exe")}\" MultimediaAddin \"{typeof(Entry.AddinEntry).Assembly.Location}\" {endpoint}") { UseShellExecute = false };
            if (dolbyState != null)
                start.EnvironmentVariables["DOLBY_AUDIO_STATE"] = dolbyState;
            var host = System.Diagnostics.Process.Start(start);
            capability = SendTo(endpoint, "SystemManagement.AudioProfile", "Get-Capability");
            for (var i = 0; i < 60 && capability.ErrorCode == 1722; i++)
            {
                Task.Delay(500).Wait();
                capability = SendTo(endpoint, "SystemManagement.AudioProfile", "Get-Capability");
            }

            return host;
        }

        [Fact]
        public void HostProcessEndsOnTerminatingThoughTheDolbyResetMonitorRuns()
        {
            var endpoint = "multimedia." + Guid.NewGuid().ToString("N");
            // The capability query starts the Dolby HSA control, whose reset monitor is a foreground thread.
            using (var host = StartHost(endpoint, null, out _))
            {
                try
                {
                    SendTo(endpoint, "AddinHost.Terminating", null);
                    Assert.True(host.WaitForExit(5000));
                }
                finally
                {
                    if (!host.HasExited)
                        host.Kill();
                }
            }
        }

        [Fact]
        public void CapabilityIsAnsweredInFullWhenTheDax2CapabilityQueryAndItsVersionFail()
        {
            // A host of its own, on a DAX2 engine whose capability query fails (its version can't be read either).
            var state = Path.Combine(StateDir, "dolby-dax2.json");
            Directory.CreateDirectory(StateDir);
            File.WriteAllText(state, "{\"engine\":\"DAX2\",\"mediaIntelligence\":\"unreadable\"}");
            using (var host = StartHost("multimedia." + Guid.NewGuid().ToString("N"), state, out var capability))
            {
                try
                {
                    Assert.Equal("Music,Movie,Games,Voip,Personalize", Values(capability, "CapabilityList", "Capability")["AudioProfilesSupported"]);
                }
                finally
                {
                    host.Kill();
                }
            }
        }

        [Fact]
        public void Dax2AnswersAgainOnceARebuildSucceedsAfterOneFailed()
        {
            var state = Path.Combine(StateDir, "dolby-audio.json");
            var saved = File.Exists(state) ? File.ReadAllText(state) : null;
            Directory.CreateDirectory(StateDir);
            try
            {
                // A read fails while the engine restarts, and so does the rebuild after it (its class is not registered).
                File.WriteAllText(state, "{\"engine\":\"DAX3\",\"dolbyEnable\":\"restarting\"}");
                Assert.Equal(-1, ContractHandlers.Dolby.CoreDolby.DolbyAudioX2.Dax2Access.Instance.GetDolbyEnabled());

                File.WriteAllText(state, "{\"engine\":\"DAX2\",\"dolbyEnable\":false}");
                Assert.Equal(0, ContractHandlers.Dolby.CoreDolby.DolbyAudioX2.Dax2Access.Instance.GetDolbyEnabled());
            }
            finally
            {
                if (saved == null)
                    File.Delete(state);
                else
                    File.WriteAllText(state, saved);
            }
        }

        [Fact]
        public void UnknownCommandIsNotSupported()
        {
            Assert.Equal(404, Send("SystemManagement.Camera", "Get-Foo").ErrorCode);
        }
    }
}
