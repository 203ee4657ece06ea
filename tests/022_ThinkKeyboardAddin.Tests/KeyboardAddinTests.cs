using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.Addin;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ThinkKeyboardAddin.Tests
{
    /// <summary>
    /// Drives SystemManagement.Keyboard through HandleRequest on the addin the host finds in ThinkKeyboardAddin.dll;
    /// the built-in keyboard is the PM driver stand-in, HID keyboards the HID stack stand-in's devices.
    /// </summary>
    [Collection("keyboard")]
    public class KeyboardAddinTests
    {
        private static readonly IAddin Addin =
            GarneVel.AddinHost.AddinHost.LoadAddin("ThinkKeyboardAddin", typeof(Entry.AddinEntry).Assembly.Location);

        private static Response Send(string command, string payload = null, Action<Response> progress = null, WaitHandle cancel = null)
        {
            return Addin.HandleRequest(new Request
            {
                Contract = "SystemManagement.Keyboard",
                Command = command,
                Payload = payload,
                CancelEventHandle = cancel ?? new ManualResetEvent(false)
            }, progress);
        }

        private static string SetPayload(string key, string value) =>
            new JObject { ["settingList"] = new JArray(new JObject { ["setting"] = new JArray(new JObject { ["key"] = key, ["value"] = value }) }) }.ToString();

        private static Dictionary<string, string> Settings(Response response)
        {
            var result = new Dictionary<string, string>();
            foreach (var setting in JObject.Parse(response.Payload)["settingList"]["setting"])
            {
                result[(string)setting["key"]] = (string)setting["value"];
            }

            return result;
        }

        [Fact]
        public void CapabilityListsNormalAndAutomaticBacklight()
        {
            var response = Send("Get-Capability");

            Assert.Equal(0, response.ErrorCode);
            var items = JObject.Parse(response.Payload)["capabilityList"]["Items"];
            Assert.Equal("KeyboardBacklightControl", (string)items[0]["key"]);
            Assert.Equal("True", (string)items[0]["value"]);
            Assert.Equal("AutoKeyboardBacklightControl", (string)items[1]["key"]);
            Assert.Equal("True", (string)items[1]["value"]);
        }

        [Fact]
        public void SetBacklightIsReadBackByGetAllSettingsAndGetBacklight()
        {
            var set = Send("Set-Backlight", SetPayload("KeyboardBacklightStatus", "Level_2"));
            Assert.Equal(0, (int)JObject.Parse(set.Payload)["errorCode"]);

            var all = Settings(Send("Get-All-Settings"));
            Assert.Equal("TwoLevelsAuto", all["KeyboardBacklightLevel"]);
            Assert.Equal("Level_2", all["KeyboardBacklightStatus"]);

            Send("Set-Backlight", SetPayload("KeyboardBacklightStatus", "1"));
            Assert.Equal("Level_1", Settings(Send("Get-Backlight"))["KeyboardBacklightStatus"]);
        }

        [Fact]
        public void SetBacklightRefusesWhatItCannotApply()
        {
            Assert.Equal(3, Send("Set-Backlight", "").ErrorCode);
            var unparsable = Send("Set-Backlight", SetPayload("KeyboardBacklightStatus", "Bright"));
            Assert.Equal(3, (int)JObject.Parse(unparsable.Payload)["errorCode"]);
            var otherKey = Send("Set-Backlight", SetPayload("KeyboardBacklightLevel", "Level_1"));
            Assert.Equal(3, (int)JObject.Parse(otherKey.Payload)["errorCode"]);
        }

        [Fact]
        public void BacklightOnSystemChangeReportsAChangeThenTheFinalStatus()
        {
            Send("Set-Backlight", SetPayload("KeyboardBacklightStatus", "Off"));
            var progress = new List<string>();
            var watch = Task.Run(() => Send("Get-BacklightOnSystemChange", SetPayload("IntermediateResponseDuration", "00:00:04"),
                p => progress.Add(Settings(p)["KeyboardBacklightStatus"])));
            Thread.Sleep(1500);
            Send("Set-Backlight", SetPayload("KeyboardBacklightStatus", "Level_1"));

            var final = watch.Result;
            Assert.Equal(0, final.ErrorCode);
            // A watch that an earlier caller cancelled leaves its monitor running, so other changes may be reported too.
            Assert.Equal("Level_1", progress[progress.Count - 1]);
            Assert.Equal("Level_1", Settings(final)["KeyboardBacklightStatus"]);
        }

        [Fact]
        public void BacklightOnSystemChangeEndsEmptyWhenTheCallerCancels()
        {
            var cancel = new ManualResetEvent(false);
            var watch = Task.Run(() => Send("Get-BacklightOnSystemChange", SetPayload("IntermediateResponseDuration", "00:00:30"), null, cancel));
            Thread.Sleep(500);
            cancel.Set();

            Assert.True(watch.Wait(5000));
            Assert.Equal(string.Empty, watch.Result.Payload);
        }

        /// <summary>
        /// The signed list of HID keyboards beside the addin (HIDKbdInfo.xml, unsigned here) is refused, so its keyboard,
        /// though connected (stubs/native/hid.c), is not served: the built-in keyboard answers. Behind the check, the list
        /// read as the control's Load reads it is handed to the control in place of Load's result: the listed keyboard is
        /// served while connected, and the built-in one keeps its own state and answers again once it is gone.
        /// </summary>
        [Fact]
        public void ListedHidKeyboardIsServedBehindTheListSignature()
        {
            var device = Path.Combine(Path.GetTempPath(), "Evritra", "hid-devices", "keyboard");
            var list = typeof(HIDKeyboardControl).GetField("_hidKbdMachineList", BindingFlags.NonPublic | BindingFlags.Instance);
            Directory.CreateDirectory(Path.GetDirectoryName(device));
            File.WriteAllText(device, "F00D 0A01 FF00 0001 3\nC4 02 00\n");
            Send("Set-Backlight", SetPayload("KeyboardBacklightStatus", "Level_1"));
            try
            {
                Assert.Equal("TwoLevelsAuto", Settings(Send("Get-All-Settings"))["KeyboardBacklightLevel"]);

                using (var reader = new StreamReader(Path.Combine(Path.GetDirectoryName(typeof(Entry.AddinEntry).Assembly.Location), "HIDKbdInfo.xml")))
                    list.SetValue(HIDKeyboardControl.Instance, new XmlSerializer(typeof(HIDKbdMachineList)).Deserialize(reader));
                var all = Settings(Send("Get-All-Settings"));
                Assert.Equal("TwoLevels", all["KeyboardBacklightLevel"]);
                Assert.Equal("Level_2", all["KeyboardBacklightStatus"]);
                Assert.Equal("False", (string)JObject.Parse(Send("Get-Capability").Payload)["capabilityList"]["Items"][1]["value"]);
                Send("Set-Backlight", SetPayload("KeyboardBacklightStatus", "Off"));
                Assert.Equal("C4 00 00", File.ReadAllLines(device)[1]);

                File.Delete(device);
                Assert.Equal("Level_1", Settings(Send("Get-Backlight"))["KeyboardBacklightStatus"]);
            }
            finally
            {
                list.SetValue(HIDKeyboardControl.Instance, null);
                File.Delete(device);
            }
        }

        [Fact]
        public void UnknownCommandIsNotSupported()
        {
            var response = Send("Get-Nothing");

            Assert.Equal(404, response.ErrorCode);
            Assert.Equal("SystemManagement.Keyboard-Get-Nothing is not supported", response.ErrorDesc);
        }
    }
}
