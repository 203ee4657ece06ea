using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using GarneVel.RpcCommon;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DolbyAccessAddin.Tests
{
    /// <summary>
    /// Drives DolbyAccess.Voice, DolbyAccess.Vision and Qualcomm.Audio through HandleRequest on the addin the host
    /// finds in DolbyAccessAddin.dll; the Dolby Fusion client, the Dolby Vision app service and the capture device's
    /// audio modules are the stand-ins in stubs/, over device-state files in a folder of the test's own.
    /// </summary>
    public class DolbyAccessAddinTests
    {
        private static readonly string StateDir = Path.Combine(Path.GetTempPath(), "i17-dolbyaccess-" + Guid.NewGuid().ToString("N"));

        private static readonly IAddin Addin = Load();

        private static IAddin Load()
        {
            Environment.SetEnvironmentVariable("DOLBY_FUSION_STATE", Path.Combine(StateDir, "dolby-fusion.json"));
            Environment.SetEnvironmentVariable("WINRT_DEVICE_STATE", Path.Combine(StateDir, "winrt-device-state.json"));
            // Sound focus is off when the addin starts.
            Directory.CreateDirectory(StateDir);
            File.WriteAllText(Path.Combine(StateDir, "winrt-device-state.json"), "{'moduleValues':{'{8A0537FD-E1A5-483D-9343-5BC27498EBE3}':1," +
                "'{CC962E46-3072-4CCF-B4B7-12DEF8EBB192}':0,'{5C169D8E-464D-4276-8601-8E6B9836DCDA}':0}}");
            return GarneVel.AddinHost.AddinHost.LoadAddin("DolbyAccessAddin", typeof(Entry.AddinEntry).Assembly.Location);
        }

        private static Response Send(string contract, string command, string payload = null) =>
            Addin.HandleRequest(new Request { Contract = contract, Command = command, Payload = payload }, null);

        [Fact]
        public void VoiceModeSetIsReadBackAndFiresDolbyVoiceNotify()
        {
            var fired = new BlockingCollection<Event>();
            var service = new RpcServer("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            Assert.True(service.Start((string request, out string response, uint pid) =>
            {
                var req = Request.FromJson(request);
                if (req.Command == "FireEvent" && Event.FromJson(req.Payload).Name == "Evritra.DolbyAccess.DolbyVoiceNotify")
                {
                    fired.Add(Event.FromJson(req.Payload));
                }

                response = new Response().ToJson();
                return true;
            }));
            try
            {
                Assert.Equal("2.0.0.0", (string)JObject.Parse(Send("DolbyAccess.Voice", "Get-Capability").Payload)["PhysicalVersion"]);

                // The addin registers its change callback in the background after it is loaded.
                Thread.Sleep(1000);
                var set = Send("DolbyAccess.Voice", "Set-Mode", "{\"voiceMode\":\"Conference\"}");
                Assert.Equal(0, set.ErrorCode);
                Assert.Equal("Conference", (string)JObject.Parse(Send("DolbyAccess.Voice", "Get-Mode", "{\"voiceMode\":\"\"}").Payload)["voiceMode"]);

                Assert.True(fired.TryTake(out var notify, 10000));
                var args = JObject.Parse(notify.EventArgs);
                Assert.Equal("propertyChanged", (string)args["PayloadType"]);
                Assert.Equal("voiceMode", (string)args["JsonPayloadKey"]);
                Assert.Equal("Conference", (string)args["JsonPayloadValue"]);
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void VisionModeSetIsReadBackAndAModeNotNumberedIsAnError()
        {
            Assert.Equal(new[] { "DV_Dark", "DV_Bright", "DV_Vivid" }, JArray.Parse(Send("DolbyAccess.Vision", "Get-Capability").Payload).Select(m => (string)m));
            Assert.Equal("true", Send("DolbyAccess.Vision", "Set-ActiveMode", "2").Payload);
            Assert.Equal("2", Send("DolbyAccess.Vision", "Get-ActiveMode").Payload);
            Assert.NotEqual(0, Send("DolbyAccess.Vision", "Set-ActiveMode", "Vivid").ErrorCode);
        }

        [Fact]
        public void QualcommFocusModeSetIsReadBackAndAnUnknownModeIsRefused()
        {
            var capability = JObject.Parse(Send("Qualcomm.Audio", "Get-Capability").Payload)["CapabilityList"]["Items"];
            Assert.Equal("True", (string)capability.First(c => (string)c["key"] == "IsBFSupport")["value"]);

            Assert.Equal("True", Send("Qualcomm.Audio", "Set-Status", Status("BF", "Interview")).Payload);
            var status = JObject.Parse(Send("Qualcomm.Audio", "Get-Status").Payload)["CapabilityList"]["Items"].ToDictionary(c => (string)c["key"], c => (string)c["value"]);
            Assert.Equal("True", status["IsBFEnabled"]);
            Assert.Equal("Interview", status["BFMode"]);
            Assert.Equal("False", Send("Qualcomm.Audio", "Set-Status", Status("BF", "Whisper")).Payload);
        }

        private static string Status(string key, string value) =>
            new JObject { ["CapabilityList"] = new JObject { ["Items"] = new JArray(new JObject { ["key"] = key, ["value"] = value }) } }.ToString();

        [Fact]
        public void UnknownCommandIsNotSupported()
        {
            var response = Send("DolbyAccess.Voice", "Get-Foo");
            Assert.Equal(404, response.ErrorCode);
            Assert.Equal("DolbyAccess.Voice-Get-Foo is not supported", response.ErrorDesc);
        }
    }
}
