using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.Addin;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SmartDisplayAddin.ContractHandlers;
using SmartWirelessAddin.ContractHandlers;
using Xunit;

namespace SmartDisplayAddin.Tests
{
    /// <summary>
    /// SmartDisplayAddin as the host loads it, over the plugin stand-ins (stubs/native/SE*.c). The plugins are unsigned
    /// here, so the signature checks refuse them where the code checks; the commands that stop there are tried behind.
    /// </summary>
    [Collection("service")]
    public class SmartDisplayAddinTests
    {
        private static readonly IAddin Addin =
            GarneVel.AddinHost.AddinHost.LoadAddin("SmartDisplayAddin", typeof(Entry.AddinEntry).Assembly.Location);

        private readonly ServiceRouter _service;

        public SmartDisplayAddinTests(ServiceRouter service)
        {
            _service = service;
        }

        private static Response Send(string contract, string command, string payload = null) =>
            Addin.HandleRequest(new Request { Contract = contract, Command = command, Payload = payload }, null);

        [Fact]
        public void RefreshRatePolicySetIsReadBack()
        {
            Send("Vantage.SmartEngineAdaptiveRefreshRate", "set_arr", "{\"F2004\":{\"F2004\":3}}");

            var state = JObject.Parse(Send("Vantage.SmartEngineAdaptiveRefreshRate", "get_arr").Payload);

            Assert.Equal(3, (int)state["F2004"]["F2004"]);
        }

        [Fact]
        public void CameraStateSetIsReadBack()
        {
            Send("Vantage.SmartEngineCamera", "SetAvatarState", "{\"F2006\":{\"F20062\":1}}");

            var state = JObject.Parse(Send("Vantage.SmartEngineCamera", "GetCameraState").Payload);

            Assert.Equal(1, (int)state["F2006"]["F20062"]);
        }

        [Fact]
        public void BoostedAppIsListed()
        {
            Assert.Equal("{\"status\":true}", Send("Vantage.SmartWireless", "Set-BoostApp", "{\"name\":\"game.exe\",\"path\":\"C:\\\\Games\\\\game.exe\"}").Payload);

            var apps = JArray.Parse(Send("Vantage.SmartWireless", "Get-BoostAppList").Payload);

            Assert.Contains(apps, app => (string)app["name"] == "game.exe");
        }

        [Fact]
        public void BoostTurnedOffIsReportedClosed()
        {
            Assert.Equal("{\"status\":\"close\"}", Send("Vantage.SmartWireless", "Set-BoostStatus", "0").Payload);
            Assert.Equal("{\"status\":\"close\"}", Send("Vantage.SmartWireless", "Get-BoostStatus").Payload);
        }

        /// <summary>
        /// The scene engine's apps to boost (its L1/L2 change) are the auto-boost list until it leaves smart mode.
        /// </summary>
        [Fact]
        public void AutoBoostListFollowsTheSceneEngine()
        {
            Addin.OnCustomEvents(new Evritra.VantageService.Utilities.EventHub.EventArgs.Event { Name = "Evritra.SmartScenarioL1L2ChangeEvent", EventArgs = "[{\"name\":\"game.exe\"}]" });
            var listed = Send("Vantage.SmartWireless", "Get-AutoBoostAppList").Payload;

            Addin.OnCustomEvents(new Evritra.VantageService.Utilities.EventHub.EventArgs.Event { Name = "Evritra.SmartScenarioAutoManualModeChangeEvent", EventArgs = "{\"stype\":5}" });

            Assert.Equal("game.exe", (string)JArray.Parse(listed)[0]["name"]);
            Assert.Empty(JArray.Parse(Send("Vantage.SmartWireless", "Get-AutoBoostAppList").Payload));
        }

        private static readonly string State = Path.Combine(Path.GetTempPath(), "Evritra");

        /// <summary>
        /// Runs the action with the signature-checked plugins' agents as their constructors leave them after a pass: the
        /// flag each keeps set and the start it makes next (Initialize, or registering its message callback). The
        /// overclock agent's start repeats the check inline and loads the plugin after it in the same method, so the
        /// library it would load, from the checked path, is handed to it instead. The agents refuse again afterwards.
        /// </summary>
        private static void BehindTheChecks(Action action)
        {
            object Start(object agent, string method, params object[] args) =>
                agent.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(agent, args);
            var loaded = typeof(SmartOCAgent).GetField("_dll", BindingFlags.NonPublic | BindingFlags.Instance);
            var plugin = new DllInvoke();
            plugin.Init(Path.GetDirectoryName(typeof(Entry.AddinEntry).Assembly.Location) + @"\x64\SEGPUOCPlugin.dll");
            var (oc, sr, brightness, camera, arr) = (SmartOCAgent.GetInstance(), SmartSuperResolutionAgent.GetInstance(),
                SmartAutoBrightnessAgent.GetInstance(), SECameraAgent.GetInstance(), SEARRAgent.GetInstance());
            try
            {
                oc._bIsSigned = sr._bIsSigned = brightness._bIsSigned = camera._bIsSigned = arr._bIsSigned = true;
                loaded.SetValue(oc, plugin);
                Start(sr, "Initialize");
                Start(brightness, "Initialize");
                Start(camera, "RegisterSEMessage", new Func<string, string, string, string>(camera.OnCameradCallback));
                Start(arr, "RegisterSEMessage", new Func<string, string, string, string>(arr.OnARRdCallback));
                action();
            }
            finally
            {
                oc._bIsSigned = sr._bIsSigned = brightness._bIsSigned = camera._bIsSigned = arr._bIsSigned = false;
                loaded.SetValue(oc, null);
            }
        }

        /// <summary>
        /// The camera and refresh-rate plugins are not signed: their abilities answer none and the plugins are not
        /// asked. Behind the checks the plugins answer.
        /// </summary>
        [Fact]
        public void CameraAndRefreshRateAbilitiesAnswerBehindTheirSignatureChecks()
        {
            var camera = Send("Vantage.SmartEngineCamera", "GetCameraAbility");
            Assert.Equal("Failed", camera.ErrorDesc);
            Assert.Equal(0, (int)JObject.Parse(camera.Payload)["ability"]);
            Assert.Equal(0, (int)JObject.Parse(Send("Vantage.SmartEngineAdaptiveRefreshRate", "GetAbility").Payload)["ability"]);
            Assert.Equal(404, Send("Vantage.SmartEngineCamera", "SetSomething").ErrorCode);

            BehindTheChecks(() =>
            {
                camera = Send("Vantage.SmartEngineCamera", "GetCameraAbility");
                Assert.Equal("Succeed", camera.ErrorDesc);
                Assert.Equal(1, (int)JObject.Parse(camera.Payload)["item"]["F20062"]);
                Assert.Equal(1, (int)JObject.Parse(Send("Vantage.SmartEngineAdaptiveRefreshRate", "GetAbility").Payload)["items"]["F2004"]);
            });
        }

        /// <summary>
        /// The performance abilities stop at the unsigned plugins: super resolution reads 0 and is not set, and the
        /// overclock plugin, never loaded, fails the ability read. Behind the checks each ability and state is the plugin's.
        /// </summary>
        [Fact]
        public void DisplayAbilitiesAnswerFromThePluginsBehindTheirSignatureChecks()
        {
            File.WriteAllText(Path.Combine(State, "se-adaptivedisplay-state"), "1 0 1\n");
            File.WriteAllText(Path.Combine(State, "se-gpuoc-state"), "ability=1\nstate=2\nxpower=1\nlinkage.1=1\nlinkage.2=0\n");
            File.WriteAllText(Path.Combine(State, "se-sr-state"), "2\n");
            Send("Vantage.SmartEnginePerformance", "SetSRState", "1");

            Assert.Equal("0", Send("Vantage.SmartEnginePerformance", "GetSRState").Payload);
            Assert.NotEqual(0, Send("Vantage.SmartEnginePerformance", "GetAbility").ErrorCode);

            BehindTheChecks(() =>
            {
                var abilities = JObject.Parse(Send("Vantage.SmartEnginePerformance", "GetAbility").Payload);
                var keys = new[] { "ability", "F2005", "F2007", "F2008", "F2001", "F1003", "isPower", "geek_oc_ability", "epm_oc_ability" };
                Assert.Equal(new[] { 1, 1, 0, 1, 2, 2, 1, 1, 0 }, keys.Select(k => (int)abilities[k]));
                Assert.Equal("2", Send("Vantage.SmartEnginePerformance", "GetSRState").Payload);
            });
        }

        /// <summary>
        /// Behind the overclock plugin's check: an overclock set in a linkage mode is read back in that mode's settings,
        /// one beyond the GPU's maximum is refused with the plugin's code and changes nothing, and the ITS and power
        /// modes are the plugin's.
        /// </summary>
        [Fact]
        public void OverclockIsSetAndReadBackBehindTheSignatureCheck()
        {
            File.Delete(Path.Combine(State, "se-gpuoc-state"));
            BehindTheChecks(() =>
            {
                var set = Send("Vantage.SmartEnginePerformance", "SetOCState", "{\"F1003\":2,\"gpu\":150,\"vram\":300,\"oc_mode\":1}");
                Assert.Equal(0, set.ErrorCode);
                Assert.Equal(150, (int)JObject.Parse(set.Payload)["oc_settings"]["gpu"]);

                var refused = Send("Vantage.SmartEnginePerformance", "SetOCState", "{\"F1003\":2,\"gpu\":250,\"vram\":300,\"oc_mode\":1}");
                Assert.Equal(2, refused.ErrorCode);
                Assert.Equal("Failed", refused.ErrorDesc);

                var state = JObject.Parse(Send("Vantage.SmartEnginePerformance", "GetOCState").Payload);
                Assert.Equal(2, (int)state["geek_oc_ability"]);
                Assert.Equal(150, (int)state["geek_oc_settings"]["gpu"]);
                Assert.Equal(300, (int)state["geek_oc_settings"]["vram"]);
                Assert.Equal(JTokenType.Null, state["epm_oc_settings"].Type);
                Assert.Equal("{\"itsmode\":1,\"powermode\":1}", Send("Vantage.SmartEnginePerformance", "GetITSPowerMode").Payload);
            });
        }

        /// <summary>
        /// Start-GameTool on a gaming machine whose firmware offers the game tool: the SmartColor addin's manifest is
        /// checked and a signature that fails is refused; an unsigned one goes on, as the check is written, and the tool
        /// of the manifest's version is started through the wireless plugin.
        /// </summary>
        [Fact]
        public void GameToolStartsFromTheManifestUnlessItsSignatureFails()
        {
            var addin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "Vantage", "Addins", "SmartColorAddin");
            var manifest = Path.Combine(addin, "AddinManifest.xml");
            var started = Path.Combine(State, "se-wireless-state.started");
            var wmi = Path.Combine(State, "wmi-device-state.json");
            const string tags = @"SOFTWARE\Evritra\ImController\Applicability\Tags";
            Directory.CreateDirectory(Path.Combine(addin, "1.2.3.4", "x64"));
            File.WriteAllText(Path.Combine(addin, "1.2.3.4", "x64", "SEGameTool.exe"), string.Empty);
            File.WriteAllText(wmi, "{\"EVRITRA_CAPABILITY_DATA_00\":{\"types\":{\"IDs\":\"uint32\",\"Capability\":\"uint32\"}," +
                "\"instances\":[{\"IDs\":1310720,\"Capability\":1}]}}");
            File.Delete(started);
            using (var key = Registry.LocalMachine.CreateSubKey(tags))
                key.SetValue("System.Profile.Gaming", "1");
            try
            {
                File.WriteAllText(manifest, "<Addin version=\"1.2.3.4\"><Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\" /></Addin>");
                Assert.Equal("AddinManifest.xml not signed", Send("Vantage.SmartWireless", "Start-GameTool").Payload);
                Assert.False(File.Exists(started));

                File.WriteAllText(manifest, "<Addin version=\"1.2.3.4\" />");
                var tool = Send("Vantage.SmartWireless", "Start-GameTool").Payload;
                Assert.EndsWith(@"SmartColorAddin\1.2.3.4\x64\SEGameTool.exe", tool);
                Assert.Equal(tool, File.ReadAllText(started));
            }
            finally
            {
                using (var key = Registry.LocalMachine.CreateSubKey(tags))
                    key.DeleteValue("System.Profile.Gaming");
                File.Delete(wmi);
                Directory.Delete(addin, true);
                if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(addin)).Any())
                    Directory.Delete(Path.GetDirectoryName(addin));
            }
        }

        /// <summary>
        /// The AP switch follows the Wi-Fi security addin's state (SystemManagement.WiFiSecurity Get-State through the
        /// service): on only when protection is on, allowed, supported, enabled, needs no location permission and the smart
        /// switch is on. The agent's start runs this behind its signature check, so the test calls it there.
        /// </summary>
        [Fact]
        public void ApSwitchFollowsTheWiFiSecurityState()
        {
            var agent = SmartWirelessAgent.GetInstance();
            var ask = typeof(SmartWirelessAgent).GetMethod("GetWifiSwitchStateFromWifiSecure", BindingFlags.NonPublic | BindingFlags.Instance);
            var on = "{\"SettingList\":[{\"key\":\"UserPreference\",\"value\":\"true\"},{\"key\":\"SmartSwitch\",\"value\":\"true\"}]}";

            _service.Send("Set-State", on);
            Assert.True((bool)ask.Invoke(agent, null));
            Assert.True(agent.GetWifiSwitchStatus());

            _service.Send("Set-State", on.Replace("SmartSwitch\",\"value\":\"true", "SmartSwitch\",\"value\":\"false"));
            Assert.False((bool)ask.Invoke(agent, null));
            Assert.False(agent.GetWifiSwitchStatus());
        }
    }
}
