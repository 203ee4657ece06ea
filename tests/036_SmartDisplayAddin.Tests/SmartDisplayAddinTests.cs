using System.Reflection;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.Addin;
using Newtonsoft.Json.Linq;
using SmartWirelessAddin.ContractHandlers;
using Xunit;

namespace SmartDisplayAddin.Tests
{
    /// <summary>
    /// SmartDisplayAddin as the host loads it, over the plugin stand-ins (stubs/native/SEAdaptiveRefreshRatePlugin.c,
    /// SESmartWireless.c). The plugins are unsigned here, so the signature checks refuse them where the code checks.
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

        /// <summary>
        /// The camera plugin is not signed: the addin reports no ability and does not call it.
        /// </summary>
        [Fact]
        public void UnsignedPluginReportsNoAbility()
        {
            var camera = Send("Vantage.SmartEngineCamera", "GetCameraAbility");

            Assert.Equal("Failed", camera.ErrorDesc);
            Assert.Equal(0, (int)JObject.Parse(camera.Payload)["ability"]);
            Assert.Equal(404, Send("Vantage.SmartEngineCamera", "SetSomething").ErrorCode);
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
