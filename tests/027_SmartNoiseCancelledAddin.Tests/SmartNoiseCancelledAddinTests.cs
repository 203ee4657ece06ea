using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.RpcCommon;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using Host = GarneVel.AddinHost.AddinHost;

namespace SmartNoiseCancelledAddin.Tests
{
    /// <summary>
    /// The machine as the addin sees it (a model family it serves, set in the emulated BIOS key when the machine has
    /// none), the SE plugins' device states fresh; what the addin leaves in the registry is removed afterwards.
    /// </summary>
    public class Machine : IDisposable
    {
        private const string Bios = @"HARDWARE\DESCRIPTION\System\BIOS";

        /// <summary>When the tests set the family: the topmost key of the BIOS key's path they created (the BIOS key if none).</summary>
        private readonly string _created;

        public Machine()
        {
            Directory.CreateDirectory(Path.GetTempPath());
            foreach (var state in new[] { "earphone-tws-state", "se-nc-state", "se-recording-state" })
            {
                File.Delete(Path.Combine(Path.GetTempPath(), "Evritra", state));
            }

            if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + Bios, "SystemFamily", null) == null)
            {
                var parts = Bios.Split('\\');
                _created = Bios;
                for (var i = 1; i <= parts.Length && _created == Bios; i++)
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(string.Join("\\", parts.Take(i))))
                    {
                        _created = key == null ? string.Join("\\", parts.Take(i)) : Bios;
                    }
                }

                using (var bios = Registry.LocalMachine.CreateSubKey(Bios))
                {
                    bios.SetValue("SystemFamily", "Evritra Yoga 9 14IMH9");
                }
            }

            Host = new Host(Host.LoadAddin("SmartNoiseCancelledAddin", typeof(Entry.AddinEntry).Assembly.Location));
        }

        public Host Host { get; }

        public void Dispose()
        {
            if (_created != null)
            {
                // Only the family set here goes; the keys too when no other test has written values there meanwhile.
                int? left;
                using (var bios = Registry.LocalMachine.OpenSubKey(Bios, true))
                {
                    bios?.DeleteValue("SystemFamily", false);
                    left = bios?.ValueCount;
                }

                if (left == 0)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(_created, false);
                }
            }

            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Evritra\VantageService\AddinData\SmartNoiseCancellingAddin", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Evritra\VantageService\Routes\Capability\smartshare", false);
        }
    }

    /// <summary>
    /// Drives both contracts of SmartNoiseCancelledAddin through the host that loaded it; the plugins are the stand-ins
    /// in stubs/native, the service a pipe server on its endpoint that records what the addin sends it.
    /// </summary>
    public class SmartNoiseCancelledAddinTests : IClassFixture<Machine>, IDisposable
    {
        private const string Noise = "Vantage.SmartNoiseCancelledAddin";

        private const string Tws = "Vantage.SmartEngine.EarphoneTWS";

        private readonly Host _host;

        private readonly BlockingCollection<Request> _service = new BlockingCollection<Request>();

        private readonly RpcServer _server = new RpcServer("8EEFA2E8-D033-4A08-A484-139C0B09371D");

        public SmartNoiseCancelledAddinTests(Machine machine)
        {
            _host = machine.Host;
            Assert.True(_server.Start((string request, out string response, uint pid) =>
            {
                _service.Add(Request.FromJson(request));
                response = new Response().ToJson();
                return true;
            }));
        }

        public void Dispose() => _server.Stop();

        private Response Send(string contract, string command, string payload = null) =>
            _host.Handle(new Request { Contract = contract, Command = command, Payload = payload });

        private JObject Status() => JObject.Parse(Send(Noise, "GetNoiseCancelledStatus").Payload);

        /// <summary>
        /// The next request the service got with this command whose payload holds the text (others are passed).
        /// </summary>
        private Request Next(string command, string text)
        {
            while (_service.TryTake(out var request, 5000))
            {
                if (request.Command == command && request.Payload.Contains(text))
                {
                    return request;
                }
            }

            return null;
        }

        private void Fire(string name, string args) => _host.DispatchEvent(new Event { Name = name, EventArgs = args });

        [Fact]
        public void MicrophoneModeSetIsReadBackAndOneOutOfRangeIsRefused()
        {
            Assert.Equal("true", Send(Noise, "GetNoiseCancelledAbility").Payload);
            Assert.Equal("true", Send(Noise, "SetMicrophoneStatus", "2").Payload);
            var refused = Send(Noise, "SetMicrophoneStatus", "7");

            Assert.Equal(2, (int)Status()["MicrophoneStatus"]);
            Assert.Equal("false", refused.Payload);
        }

        [Fact]
        public void AVoicePrintRecordedIsRegisteredPlayedAndRemovedOnce()
        {
            Assert.Equal("false", Send(Noise, "StopRecordVoiceId").Payload);
            Assert.Equal("true", Send(Noise, "BeginRecordVoiceId").Payload);
            Assert.Equal("false", Send(Noise, "RecordStatusCheck").Payload);
            Assert.Equal("true", Send(Noise, "FinishRecordVoiceId").Payload);
            Assert.Equal("true", Send(Noise, "StopRecordVoiceId").Payload);

            Assert.True((bool)Status()["VoiceIdStatus"]);
            Assert.Equal("0", Send(Noise, "BeginPlayVoiceId").Payload);
            Assert.Equal("true", Send(Noise, "RemoveVoiceId").Payload);
            Assert.Equal("false", Send(Noise, "RemoveVoiceId").Payload);
            Assert.False((bool)Status()["VoiceIdStatus"]);
        }

        [Fact]
        public void LeavingTheMeetingAppTurnsMeetingModeOff()
        {
            Send(Noise, "SetMicrophoneStatus", "0");
            Send(Noise, "SetSpeakerStatus", "0");
            Send(Noise, "SetMeetingStatus", "1");
            Assert.True((bool)Status()["MeetingStatus"]);

            Fire("RegistryChangeEvent", new RegistryChangeEventArgs
            {
                // The key path in the form the addin names it (the registry watch hands each subscriber its own form).
                KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432NODE\ELEVOCSTATUS\SELFLERNNING", ValueName = "Opened", NewValue = "0",
            }.ToJson());

            Assert.False((bool)Status()["MeetingStatus"]);
        }

        [Fact]
        public void TheEarphoneConnectingIsToldAndItsBatteryAndSettingsAnswer()
        {
            Fire("BtDeviceDisConnectedEvent", "\"A0-B1-C2-D3-E4-F5\"");
            Assert.Equal(1, (int)JObject.Parse(Send(Tws, "GetBattery").Payload)["error_code"]);
            Assert.Equal(1, (int)JObject.Parse(Event.FromJson(Next("FireEvent", "SmartEngine.EarphoneTWSEvent").Payload).EventArgs)["connect_status"]);

            Fire("BtDeviceConnectedEvent", "\"A0-B1-C2-D3-E4-F5\"");

            var told = Event.FromJson(Next("FireEvent", "SmartEngine.EarphoneTWSEvent").Payload);
            Assert.Equal(2, (int)JObject.Parse(told.EventArgs)["connect_status"]);
            Assert.Equal(60, (int)JObject.Parse(Send(Tws, "GetBattery").Payload)["battery_case"]);
            Send(Tws, "SetEarphone", "{\"option\":\"answer_hangup\",\"value\":\"0\"}");
            var status = JObject.Parse(Send(Tws, "GetStatus").Payload);
            Assert.Equal(2, (int)status["connect_status"]);
            Assert.Equal(0, (int)status["answer_hangup"]);
        }

        [Fact]
        public void ALowBatteryIsQueuedAsAToastWithTheEarphonesLevels()
        {
            Fire("BtDeviceConnectedEvent", "\"A0-B1-C2-D3-E4-F5\"");
            Send(Tws, "SimulateLowBatteryEx", "{\"left\":8,\"right\":255}");

            var toast = JObject.Parse(Next("Queue-Message", "c55db6fd-e80e-4ee4-9657-5012aed63e7b").Payload);
            var texts = toast["resources"].ToDictionary(r => (string)r["key"], r => (string)r["value"]);
            Assert.Equal("8%", texts["%_battery_level_left_%"]);
            Assert.Equal("-%", texts["%_battery_level_right_%"]);
        }

        [Fact]
        public void TapToPairSwitchSetIsReadBackAndOneOutOfRangeIsRefused()
        {
            Assert.Equal(1, (int)JObject.Parse(Send(Tws, "set_taptopair_switch", "{\"value\":2}").Payload)["result"]);
            Assert.Equal(0, (int)JObject.Parse(Send(Tws, "set_taptopair_switch", "{\"value\":5}").Payload)["result"]);
            Assert.Equal(2, (int)JObject.Parse(Send(Tws, "get_taptopair_switch").Payload)["value"]);
        }

        /// <summary>The arguments of the next event to the pairing screens whose text holds the request.</summary>
        private JObject ToScreens(string request) =>
            JObject.Parse(Event.FromJson(Next("FireEvent", request).Payload).EventArgs);

        [Fact]
        public void APairingScreensActionsAnswerAndTheirResultsReachTheScreensInTheirFields()
        {
            var pair = "{\"cmd\":\"adhoc_singleDevice\",\"action\":\"pairDevice\",\"btDeviceInfo\":{\"btAddr\":\"112233445566\"}}";
            Assert.Equal(1, (int)JObject.Parse(Send(Tws, "TapToPairUISendAction", pair).Payload)["result"]);
            Assert.Equal("112233445566", (string)ToScreens("pairedSuccess")["pairedDeviceInfo"]["btAddr"]);

            Send(Tws, "TapToPairUISendAction", pair.Replace("pairDevice", "unpairDevice"));
            Assert.Equal("success", (string)ToScreens("unPairResult")["unPairResult"]);
            var unpairOther = pair.Replace("pairDevice", "unpairDevice").Replace("112233445566", "665544332211");
            Assert.Equal(2, (int)JObject.Parse(Send(Tws, "TapToPairUISendAction", unpairOther).Payload)["result"]);

            Send(Tws, "set_pcbtadapter_switch", "{\"value\":0}");
            Assert.Equal(1, (int)JObject.Parse(Send(Tws, "get_pcbtadapter_switch").Payload)["btadapter_status"]);
            Send(Tws, "TapToPairUISendAction", "{\"cmd\":\"adhoc_singleDevice\",\"action\":\"tryBtAdapterOn\"}");
            Assert.Equal("success", (string)ToScreens("tryBtAdpaterOnResult")["tryBtAdpaterOnResult"]);
            Assert.Equal(2, (int)JObject.Parse(Send(Tws, "get_pcbtadapter_switch").Payload)["btadapter_status"]);
        }

        [Fact]
        public void ATapIdentifiesTheEarphoneToTheScreens()
        {
            // The addin waits 20 s after handing the tap on.
            System.Threading.Tasks.Task.Run(() => Fire("TapToPair", "{}"));

            var found = ToScreens("identifyDevices");
            Assert.Equal(1, (int)found["numDevices"]);
            Assert.Equal("a0b1c2d3e4f5", (string)found["foundDevices"][0]["btAddr"]);
        }

        [Fact]
        public void AnUnlockIsNotTakenForALogon()
        {
            Fire("SessionChangeEvent", new SessionChangeEventArgs { Trigger = SessionChangeTrigger.SessionUnlock }.ToJson());

            Assert.Null(Registry.GetValue(@"HKEY_CURRENT_USER\Software\Evritra\VantageService\AddinData\SmartNoiseCancellingAddin\EarphoneTWS", "CurrentSessionValue", null));
        }

        [Fact]
        public void AnUnknownCommandIsNotSupported()
        {
            var reply = Send(Tws, "GetVantageType");

            Assert.Equal(404, reply.ErrorCode);
            Assert.Equal(ResponseType.Invalid, reply.Type);
        }
    }
}
