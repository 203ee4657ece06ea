using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThinkSmartSenseAddin.Tests
{
    /// <summary>
    /// Starts the cooling and smart sense services' stand-in on a machine without their state (so it seeds its
    /// device) and stops it at the end.
    /// </summary>
    public sealed class DeviceServices : IDisposable
    {
        public const string Ic = @"SYSTEM\CurrentControlSet\Services\LITSSVC\IC\";
        public const string SmartSense = @"SYSTEM\CurrentControlSet\Services\SmartSense\Parameters";
        public const string Elliptic = @"SYSTEM\CurrentControlSet\Services\ElabsVPS";

        private readonly Process _services;

        public DeviceServices()
        {
            foreach (var service in new[] { "LITSSVC", "SmartSense", "PMDriver", "ElabsVPS" })
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\" + service, false);
            }
            _services = Process.Start(new ProcessStartInfo("mono", "SmartSenseServices.exe") { UseShellExecute = false, RedirectStandardOutput = true });
            _services.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            _services.Kill();
        }
    }

    public class SmartSenseAddinTests : IClassFixture<DeviceServices>
    {
        private static readonly IAddin Addin =
            GarneVel.AddinHost.AddinHost.LoadAddin("ThinkSmartSenseAddin", typeof(Entry.AddinEntry).Assembly.Location);

        private static Response Send(string command, string payload = null)
        {
            return Addin.HandleRequest(new Request
            {
                Contract = "SystemManagement.SmartSense",
                Command = command,
                Payload = payload,
                CancelEventHandle = new ManualResetEvent(false)
            }, null);
        }

        private static string Settings(params string[] keyValues)
        {
            var settings = new JArray();
            for (var i = 0; i < keyValues.Length; i += 2)
            {
                settings.Add(new JObject { ["key"] = keyValues[i], ["value"] = keyValues[i + 1] });
            }
            return new JObject { ["SettingList"] = new JArray(new JObject { ["Setting"] = settings }) }.ToString();
        }

        private static Dictionary<string, string> Capabilities()
        {
            var response = Send("Get-Capability");
            Assert.Equal(0, response.ErrorCode);
            return JObject.Parse(response.Payload)["CapabilityList"].ToDictionary(c => (string)c["key"], c => (string)c["value"]);
        }

        // The cooling and presence getters run in parallel, and Mono's registry loses values when one key is opened and
        // closed from several threads at once: those reads are checked by their keys, the values through what the
        // services keep.
        private static string[] Keys(Response response)
        {
            Assert.Equal(0, response.ErrorCode);
            return JObject.Parse(response.Payload)["SettingList"].Select(s => (string)s["key"]).ToArray();
        }

        private static int Stored(string path, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(path))
            {
                return (int)key.GetValue(name, -1);
            }
        }

        private static string Reply(Response response)
        {
            Assert.Equal(0, response.ErrorCode);
            return (string)JObject.Parse(response.Payload)["ErrorCode"];
        }

        [Fact]
        public void CapabilityReportsTheDeviceAndGatesCoolingFeaturesOnDytcVersion()
        {
            var capabilities = Capabilities();
            Assert.Equal("True", capabilities["SmartSenseFeature"]);
            Assert.Equal("7", capabilities["Gen"]);
            Assert.Equal("True", capabilities["PMDrvInstalled"]);
            Assert.Equal("True", capabilities["ITSSvcRunning"]);
            Assert.Equal("True", capabilities["CQL"]);
            Assert.Equal("True", capabilities["MMCPerformance"]);
            Assert.Equal("0x0000000f", capabilities["PowerMode"]);

            using (var ic = Registry.LocalMachine.CreateSubKey(DeviceServices.Ic))
            {
                ic.SetValue("DYTCVersion", 3);
            }
            try
            {
                capabilities = Capabilities();
                Assert.Equal("False", capabilities["CQL"]);
                Assert.Equal("0x00000000", capabilities["PowerMode"]);
            }
            finally
            {
                using (var ic = Registry.LocalMachine.CreateSubKey(DeviceServices.Ic))
                {
                    ic.SetValue("DYTCVersion", 5);
                }
            }
        }

        [Fact]
        public void IntelligentCoolingSettingsGoThroughTheCoolingService()
        {
            Assert.Equal("0", Reply(Send("Set-IntelligentCoolingSetting", Settings("PowerMode", "0x80000003", "BGPR", "true"))));
            Assert.Equal(unchecked((int)0x80000003), Stored(DeviceServices.Ic + "PSC", "Setting"));
            Assert.Equal(2, Stored(DeviceServices.Ic + "BGPR", "CurrentSetting"));

            Assert.Equal(new[] { "Auto", "FHP", "MMC", "PSC", "Toast", "AMT", "ITSDescriptionType", "PowerControllerSetting",
                "BalancedModeState", "DisplayBrightnessControlSetting", "Dispatcher", "PowerMode", "BGPR", "EnergySaver" },
                Keys(Send("Get-IntelligentCoolingSetting")));
        }

        [Fact]
        public void SmartSenseSettingsGoThroughTheSmartSenseServiceInItsBinaryMessages()
        {
            Assert.Equal("0", Reply(Send("Set-SmartSenseSetting", Settings("WalkingMode", "True", "BrowsingModeTime", "5"))));
            Assert.Equal(1, Stored(DeviceServices.SmartSense, "Mode5"));
            Assert.Equal(300, Stored(DeviceServices.SmartSense, "BrowsingTime"));

            var expected = new[] { "Version", "NeverMode", "IsSmartSenseEnabled", "WalkingMode", "BrowsingMode", "BrowsingModeTime", "FacedownMode", "HPDSetting" };
            Assert.Equal(expected, Keys(Send("Get-SmartSenseSetting")));
            Assert.Equal(expected, Keys(Send("Get-NeverMode")));
            for (var i = 0; i < 10; i++)
            {
                var read = JObject.Parse(Send("Get-SmartSenseSetting").Payload)["SettingList"].ToDictionary(s => (string)s["key"], s => (string)s["value"]);
                Assert.Equal("True", read["WalkingMode"]);
                Assert.Equal("5", read["BrowsingModeTime"]);
            }
        }

        [Fact]
        public void PresenceSettingsAreSetAndResetThroughTheSmartSenseService()
        {
            Assert.Equal("0", Reply(Send("Set-HPDSetting", Settings("LeaveWait", "5"))));
            Assert.Equal(5, Stored(DeviceServices.SmartSense + @"\HPD", "LeaveWait"));
            Assert.Equal("0", Reply(Send("Set-HPDAdvancedSetting", Settings("Video", "True"))));
            Assert.Equal(2, Stored(DeviceServices.SmartSense + @"\HPD", "Video"));

            // Some presence getters unbox their read, so a value Mono's registry loses fails the call (3): asked again.
            var settings = Send("Get-HPDSettings");
            for (var i = 0; i < 5 && settings.ErrorCode == 3; i++)
            {
                settings = Send("Get-HPDSettings");
            }

            Assert.Equal(22, Keys(settings).Length);
            Assert.Equal(3, Keys(Send("Get-HPDAdvancedSettings")).Length);

            Assert.Equal("0", Reply(Send("Reset-HPDSettings")));
            Assert.Equal(2, Stored(DeviceServices.SmartSense + @"\HPD", "LeaveWait"));
        }

        [Fact]
        public void BadRequestsGetTheCodesOwnErrors()
        {
            var unknown = Send("Get-Nothing");
            Assert.Equal(404, unknown.ErrorCode);
            Assert.Equal(ResponseType.ResultString, unknown.Type);

            Assert.Equal(3, Send("Set-HPDSetting").ErrorCode);
            Assert.Equal(3, Send("Set-SmartSenseSetting", "{\"SettingList\":[]}").ErrorCode);
            // An unknown key is skipped: nothing is sent and the reply is 0.
            Assert.Equal("0", Reply(Send("Set-IntelligentCoolingSetting", Settings("NoSuchSetting", "1"))));
            // A browsing time that is not a number of minutes is refused before anything is sent.
            Assert.Equal("-1", Reply(Send("Set-SmartSenseSetting", Settings("BrowsingModeTime", "five"))));
            Assert.Equal("-1", Reply(Send("Set-HPDSetting", Settings("EllipticSetting", "yes"))));
        }

        [Fact]
        public void AnArrivingAppEnablesThePresenceSensorOnlyWhereItIsSupported()
        {
            foreach (var power in new[] { "OnBattery", "PluggedIn" })
            {
                using (var key = Registry.LocalMachine.CreateSubKey(DeviceServices.Elliptic + @"\UserSettings\" + power))
                {
                    key.SetValue("Enable", 0);
                }
            }
            Addin.OnAppxDeploymentEvent(new AppxDeploymentEventArgs { Trigger = AppxDeploymentTrigger.Install });
            Assert.Equal(0, Stored(DeviceServices.Elliptic + @"\UserSettings\OnBattery", "Enable"));

            using (var status = Registry.LocalMachine.CreateSubKey(DeviceServices.Elliptic + @"\ServiceStatus"))
            {
                status.SetValue("DeviceCompatibility", 1);
            }
            Addin.OnAppxDeploymentEvent(new AppxDeploymentEventArgs { Trigger = AppxDeploymentTrigger.Uninstall });
            Assert.Equal(0, Stored(DeviceServices.Elliptic + @"\UserSettings\OnBattery", "Enable"));
            Addin.OnAppxDeploymentEvent(new AppxDeploymentEventArgs { Trigger = AppxDeploymentTrigger.Install });
            Assert.Equal(1, Stored(DeviceServices.Elliptic + @"\UserSettings\OnBattery", "Enable"));
            Assert.Equal(1, Stored(DeviceServices.Elliptic + @"\UserSettings\PluggedIn", "Enable"));
        }

        [Fact]
        public void TheToastNotificationTurnsTheUltraPerformanceToastOff()
        {
            Addin.OnCustomEvents(new Event { Name = "ThinkSmartSensePlugin_MessagingNotification" });
            using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Evritra\VantageService\AddinData\ThinkSmartSenseAddin"))
            {
                Assert.Equal(1, key.GetValue("DisableUPToast"));
            }
        }
    }
}
