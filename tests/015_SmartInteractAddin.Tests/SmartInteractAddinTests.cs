using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using GarneVel.RpcCommon;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SmartInteractAddin.Tests
{
    /// <summary>
    /// Drives the five contracts through HandleRequest on the addin the host finds in SmartInteractAddin.dll, over the
    /// device stand-ins (GestureInner, SmartSenseRpcClient, PlatformInterface) kept in this run's own state files.
    /// </summary>
    public class SmartInteractAddinTests
    {
        private const string ServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";
        private const string Shell = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string ShellPackageKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\E046963F.EvritraCompanion_10.2202.1.0_x64__k1h2ywk1493x8";

        private static readonly string States = Path.Combine(Path.GetTempPath(), "SmartInteractAddin.Tests." + Guid.NewGuid().ToString("N"));
        private static readonly IAddin Addin = Load();

        private static IAddin Load()
        {
            Directory.CreateDirectory(States);
            Environment.SetEnvironmentVariable("HPD_STATE_FILE", Path.Combine(States, "hpd"));
            Environment.SetEnvironmentVariable("GESTURE_STATE_FILE", Path.Combine(States, "gesture"));
            Environment.SetEnvironmentVariable("PLATFORM_CT_STATE", Path.Combine(States, "ct"));
            var dll = typeof(Entry.AddinEntry).Assembly.Location;
            // The gesture white list names this machine's family, as the cloud settings name supported machines.
            var family = "^" + Regex.Escape(Device.Smbios.Family) + "$";
            File.WriteAllText(Path.ChangeExtension(dll, "CloudSettings.json"),
                new JObject { ["SmartGesture"] = new JObject { ["TouchCommonList"] = new JArray(new JObject { ["Filter"] = "FamilyName", ["Set"] = new JArray(family) }) }.ToString() }.ToString());
            return GarneVel.AddinHost.AddinHost.LoadAddin("SmartInteractAddin", dll);
        }

        private static Response Send(string contract, string command, string payload = "") =>
            Addin.HandleRequest(new Request { Contract = contract, Command = command, Payload = payload, CancelEventHandle = new ManualResetEvent(false) }, null);

        private static JToken Payload(Response response) => JToken.Parse(response.Payload);

        private static int Setting(Response response, string key) =>
            (int)Payload(response)["settingList"].Single(s => (string)(s["Key"] ?? s["key"]) == key)["Value"];

        private static string ZeroTouchSettings(string key, string value) =>
            new JObject { ["settingList"] = new JObject { [key] = value } }.ToString();

        [Fact]
        public void ZeroTouchDistanceSetIsReadBackAndItsChangeIsFired()
        {
            var fired = new BlockingCollection<Event>();
            var service = new RpcServer(ServiceEndpoint);
            var deadline = DateTime.Now.AddSeconds(60);
            while (!service.Start((string request, out string response, uint pid) =>
            {
                var r = Request.FromJson(request);
                if (r.Command == "FireEvent")
                {
                    fired.Add(Event.FromJson(r.Payload));
                }
                response = new Response().ToJson();
                return true;
            }))
            {
                Assert.True(DateTime.Now < deadline, "the service endpoint stays taken");
                Thread.Sleep(500);
            }

            try
            {
                Send("SystemManagement.ZeroTouch", "Get-Settings");
                var set = Send("SystemManagement.ZeroTouch", "Set-Settings", ZeroTouchSettings("SetApproachDistance", "3"));

                Assert.Equal("true", set.Payload);
                Assert.Equal(3, (int)Payload(Send("SystemManagement.ZeroTouch", "Get-Settings"))["approachDistance"]);
                // Other processes on this machine may fire events to the endpoint too: wait for this one.
                Event changed;
                do
                {
                    Assert.True(fired.TryTake(out changed, TimeSpan.FromSeconds(10)));
                }
                while (changed.Name != "SystemManagement.ZeroTouch.SettingsChangedEvent");
                Assert.Equal(3, (int)JObject.Parse(changed.EventArgs)["approachDistance"]);
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void ZeroTouchRefusesADistanceOutOfRangeAndAnUnknownStatus()
        {
            Assert.Equal("false", Send("SystemManagement.ZeroTouch", "Set-Settings", ZeroTouchSettings("SetPresenceLeaveDistance", "9")).Payload);

            var unknown = Send("SystemManagement.ZeroTouch", "Set-HPDStatus", "{\"NoSuchStatus\":\"1\"}");
            Assert.NotEqual(0, unknown.ErrorCode);
        }

        [Fact]
        public void ZeroTouchHpdStatusSetIsMergedWithTheCapabilities()
        {
            var set = Send("SystemManagement.ZeroTouch", "Set-HPDStatus", "{\"Approach_WeakDevice_BatterySaver\":\"1\"}");
            Assert.Equal(0, set.ErrorCode);

            var status = Payload(Send("SystemManagement.ZeroTouch", "Get-HPDStatus"));
            Assert.Equal("1", (string)status["Approach_WeakDevice_BatterySaver"]);
            Assert.NotNull(status["Approach_WeakDevice_BatterySaver_Supported"]);
        }

        [Fact]
        public void ColourTemperatureSetReachesThePanelAndIsReadBack()
        {
            var items = "{\"ctempSettings\":{\"settings\":[{\"key\":\"OsVersion\",\"value\":\"10\"},{\"key\":\"Source\",\"value\":\"4.X\"}{0}]}}";
            Send("SystemManagement.VisionProtection", "Set-CTempSettings",
                items.Replace("{0}", ",{\"key\":\"EyeModeState\",\"value\":\"True\"},{\"key\":\"ColorTemperature\",\"value\":\"4100\"}"));

            var read = Payload(Send("SystemManagement.VisionProtection", "Get-CTempSettings", items.Replace("{0}", ",{\"key\":\"ApiCapability\",\"value\":\"FALSE\"}")));
            Assert.Equal("4100", (string)read["ctempSettings"]["settings"].Single(s => (string)s["key"] == "ColorTemperature")["value"]);
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(Path.Combine(States, "ct")).Contains("ct=4100"), 5000));
        }

        [Fact]
        public void PrivacySettingSetIsReadBackAndAnUnknownKeyIsRefused()
        {
            var set = Send("SystemManagement.PrivacyProtection", "Set-Settings", "{\"settingList\":[{\"Key\":\"PrivateLogin\",\"Value\":1}]}");
            Assert.True(set.ErrorCode == 0, set.ErrorDesc);
            Assert.Equal(1, Setting(Send("SystemManagement.PrivacyProtection", "Get-AllSettings"), "PrivateLoginStatus"));

            var unknown = Send("SystemManagement.PrivacyProtection", "Set-Settings", "{\"settingList\":[{\"Key\":\"NoSuchSetting\",\"Value\":1}]}");
            Assert.Equal(400, unknown.ErrorCode);
        }

        [Fact]
        public void PrecisionTouchpadSetIsReadBack()
        {
            foreach (var status in new[] { 0, 1 })
            {
                Send("SystemManagement.PrecisionTouchPad", "Set-PrecisionTouchPad", "{\"status\":" + status + "}");
                Assert.Equal(status, (int)Payload(Send("SystemManagement.PrecisionTouchPad", "Get-PrecisionTouchPad"))["status"]);
            }
        }

        [Fact]
        public void GestureSetIsReadBackAndTheShellUninstallResetsTheFeatures()
        {
            Registry.LocalMachine.CreateSubKey(ShellPackageKey).Close();
            try
            {
                Send("SystemManagement.SmartGesture", "Set-Settings", "{\"settingList\":[{\"key\":\"Touchpad\",\"value\":1}]}");
                Assert.Equal(1, Setting(Send("SystemManagement.SmartGesture", "Get-AllSettings"), "Touchpad"));
                Send("SystemManagement.ZeroTouch", "Set-Settings", ZeroTouchSettings("SetVideoAutoPauseResume", "true"));

                new GarneVel.AddinHost.AddinHost(Addin).DispatchEvent(new Event
                {
                    Name = "AppxDeploymentEvent",
                    EventArgs = new AppxDeploymentEventArgs { Trigger = AppxDeploymentTrigger.Uninstall, AppxPfn = Shell }.ToJson()
                });

                Assert.Equal(0, Setting(Send("SystemManagement.SmartGesture", "Get-AllSettings"), "Touchpad"));
                Assert.False((bool)Payload(Send("SystemManagement.ZeroTouch", "Get-Settings"))["videoAutoPauseResumeEnabled"]);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKey(ShellPackageKey, false);
            }
        }

        [Fact]
        public void UnknownCommandGetsTheDispatchersError()
        {
            Assert.Equal(404, Send("SystemManagement.ZeroTouch", "Get-Nothing").ErrorCode);
        }
    }
}
