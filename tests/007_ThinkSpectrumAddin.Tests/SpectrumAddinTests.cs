using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ThinkSpectrumAddin.Tests
{
    /// <summary>
    /// Drives SystemManagement.Spectrum through HandleRequest on the addin the host finds in ThinkSpectrumAddin.dll;
    /// the display core is the stand-in in stubs/SpectrumCore.
    /// </summary>
    public class SpectrumAddinTests
    {
        private static readonly IAddin Addin =
            GarneVel.AddinHost.AddinHost.LoadAddin("ThinkSpectrumAddin", typeof(Entry.AddinEntry).Assembly.Location);

        private static Response Send(string command, string payload = null, Action<Response> progress = null, WaitHandle cancel = null)
        {
            return Addin.HandleRequest(new Request
            {
                Contract = "SystemManagement.Spectrum",
                Command = command,
                Payload = payload,
                CancelEventHandle = cancel ?? new ManualResetEvent(false)
            }, progress);
        }

        private static string Items(params string[] keysAndValues)
        {
            var items = new JArray();
            for (var i = 0; i < keysAndValues.Length; i += 2)
            {
                items.Add(new JObject { ["key"] = keysAndValues[i], ["value"] = keysAndValues[i + 1] });
            }

            return new JObject { ["SettingList"] = new JObject { ["Items"] = items } }.ToString();
        }

        private static Dictionary<string, string> Settings(Response response) =>
            JObject.Parse(response.Payload)["SettingList"]["Items"].ToDictionary(s => (string)s["key"], s => (string)s["value"]);

        [Fact]
        public void CapabilityReportsBurningProtectionControl()
        {
            var response = Send("Get-Capability");

            Assert.Equal(0, response.ErrorCode);
            var item = JObject.Parse(response.Payload)["CapabilityList"]["Items"].Single();
            Assert.Equal("BurningProtectionControl", (string)item["key"]);
            Assert.Equal("True", (string)item["value"]);
        }

        [Fact]
        public void SetDisplaySettingsIsReadBackByGetDisplaySettings()
        {
            var set = Send("Set-DisplaySettings", Items("Brightness", "40", "TaskbarOverlayWindow", "On"));
            Assert.Equal("Success", (string)JObject.Parse(set.Payload)["ErrorCode"]);

            var settings = Settings(Send("Get-DisplaySettings"));
            Assert.Equal("40", settings["Brightness"]);
            Assert.Equal("On", settings["TaskbarOverlayWindow"]);
        }

        [Fact]
        public void ResetDisplaySettingsUndoesASetAndReportsWhatHolds()
        {
            Send("Set-DisplaySettings", Items("Brightness", "30"));

            var reset = Send("Reset-DisplaySettings");

            Assert.Equal(0, reset.ErrorCode);
            Assert.NotEqual("30", Settings(reset)["Brightness"]);
            Assert.Equal(Settings(reset), Settings(Send("Get-DisplaySettings")));
        }

        [Fact]
        public void DisplaySettingsOnSystemChangeReportsAChangeThenTheFinalSettings()
        {
            Send("Set-DisplaySettings", Items("MoveTaskbar", "Off"));
            var progress = new List<string>();
            var watch = Task.Run(() => Send("Get-DisplaySettingsOnSystemChange", Items("IntermediateResponseDuration", "00:00:04"),
                p => progress.Add(Settings(p)["MoveTaskbar"])));
            Thread.Sleep(1500);
            Send("Set-DisplaySettings", Items("MoveTaskbar", "On"));

            var final = watch.Result;
            Assert.Equal(0, final.ErrorCode);
            // A change no watch took up earlier may be reported first.
            Assert.Equal("On", progress[progress.Count - 1]);
            Assert.Equal("On", Settings(final)["MoveTaskbar"]);
        }

        [Fact]
        public void DisplaySettingsOnSystemChangeEndsWithoutSettingsWhenTheCallerCancels()
        {
            var cancel = new ManualResetEvent(false);
            var watch = Task.Run(() => Send("Get-DisplaySettingsOnSystemChange", Items("IntermediateResponseDuration", "00:00:30"), null, cancel));
            Thread.Sleep(500);
            cancel.Set();

            Assert.True(watch.Wait(5000));
            Assert.Null(watch.Result.Payload);
        }

        [Fact]
        public void SetDisplaySettingsWithoutAReadablePayloadIsAContractImplementationFailure()
        {
            foreach (var payload in new[] { "{\"SettingList\":", "" })
            {
                var response = Send("Set-DisplaySettings", payload);

                Assert.Equal(500, response.ErrorCode);
                Assert.True(string.IsNullOrEmpty(response.Payload));
            }
        }

        [Fact]
        public void SessionLogonAfterAnUpgradeAsksTheDisplayCoreForTheCapabilityAgain()
        {
            const string pluginData = @"Software\Evritra\ImController\PluginData\ThinkSpectrumAddin";
            using (var key = Registry.CurrentUser.CreateSubKey(pluginData))
            {
                key.SetValue("OLEDSettings-AddinVersion", "an earlier version");
                key.SetValue("OLEDSettings-Capable", "0");
            }

            new GarneVel.AddinHost.AddinHost(Addin).DispatchEvent(new Event
            {
                Name = "SessionChangeEvent",
                EventArgs = new SessionChangeEventArgs { Trigger = SessionChangeTrigger.SessionLogon }.ToJson()
            });

            using (var key = Registry.CurrentUser.OpenSubKey(pluginData))
            {
                Assert.Equal(typeof(Entry.AddinEntry).Assembly.GetName().Version.ToString(), key.GetValue("OLEDSettings-AddinVersion"));
                Assert.Equal("1", key.GetValue("OLEDSettings-Capable"));
            }
        }

        [Fact]
        public void UnknownCommandIsAProtocolError()
        {
            var response = Send("Get-Nothing");

            Assert.Equal(404, response.ErrorCode);
            Assert.Equal(ResponseType.ProtocolError, response.Type);
            Assert.Equal("SystemManagement.Spectrum-Get-Nothing is not supported", response.ErrorDesc);
        }
    }
}
