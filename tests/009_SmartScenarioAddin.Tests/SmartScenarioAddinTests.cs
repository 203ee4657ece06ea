using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.Addin;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SmartScenarioAddin.Tests
{
    /// <summary>
    /// Drives Vantage.SmartScenarioAddin through HandleRequest on the addin the host finds in SmartScenarioAddin.dll;
    /// the scene engine is the stand-in stubs/native/SEScenePlugin64.c, the colour addin answers its dispatches.
    /// </summary>
    [Collection("service")]
    public class SmartScenarioAddinTests
    {
        private static readonly IAddin Addin =
            GarneVel.AddinHost.AddinHost.LoadAddin("SmartScenarioAddin", typeof(Entry.AddinEntry).Assembly.Location);

        private readonly ServiceRouter _service;

        public SmartScenarioAddinTests(ServiceRouter service)
        {
            _service = service;
            // Dispatch is a user setting kept in the registry: each test starts with it on, whatever a try left.
            Send("SetDispatch", "1");
        }

        private static Response Send(string command, string payload = null) =>
            Addin.HandleRequest(new Request { Contract = "Vantage.SmartScenarioAddin", Command = command, Payload = payload, CancelEventHandle = new ManualResetEvent(false) }, null);

        [Fact]
        public void GameModeIsReportedAndDispatchesTheGamingColourSceneryAndAttentionOff()
        {
            Assert.Equal(0, Send("SetSceneMode", "3").ErrorCode);
            Assert.Equal("1", _service.Send("Vantage.SmartEngineColorManager", "GetColorManagerState").Payload);
            Assert.Equal("2", (string)JObject.Parse(_service.Send("SmartAttentionResponder", "GetAttentionCommand").Payload)["Status"]);

            Send("SetSceneMode", "5");

            var status = JObject.Parse(Send("GetSceneStatus").Payload);
            Assert.Equal(1, (int)status["chgtype"]);
            Assert.Equal(5, (int)status["stype"]);
            Assert.Equal("3", _service.Send("Vantage.SmartEngineColorManager", "GetColorManagerState").Payload);
            Assert.Equal("1", (string)JObject.Parse(_service.Send("SmartAttentionResponder", "GetAttentionCommand").Payload)["Status"]);
            Assert.Contains(_service.Fired, e => e.Name == "Evritra.SmartScenarioEvent" && (int)JObject.Parse(e.EventArgs)["stype"] == 5);
            Assert.Contains(_service.Fired, e => e.Name == "Evritra.SmartScenarioDispatcherEvent");
        }

        [Fact]
        public void CurrentProfileReportsTheDispatchedSettingsOnlyWhileDispatchIsOn()
        {
            Send("SetSceneMode", "9");
            var profile = JObject.Parse(Send("GetCurrentProfile").Payload);
            Assert.Equal("2", (string)profile["V2003"]);
            Assert.Equal("2", (string)profile["V4010"]);

            Assert.Equal("0", Send("SetDispatch", "0").Payload);
            var withoutDispatch = JObject.Parse(Send("GetCurrentProfile").Payload);
            Send("SetDispatch", "1");

            Assert.Null(withoutDispatch["V2003"]);
        }

        /// <summary>
        /// In smart mode the engine's recognised scene (given here through AutomationTest) is applied, unless
        /// recognition is paused.
        /// </summary>
        [Fact]
        public void SmartModeFollowsTheRecognisedSceneWhileRecognitionRuns()
        {
            Send("SetSceneMode", "2");
            Assert.Equal(2, (int)JObject.Parse(Send("GetSceneStatus").Payload)["chgtype"]);

            Send("RecogPause");
            Send("AutomationTest", "{\"stype\":8}");
            Assert.NotEqual(8, (int)JObject.Parse(Send("GetSceneStatus").Payload)["stype"]);

            Send("RecogRestore");
            Send("AutomationTest", "{\"stype\":8}");
            Assert.True(ContractHandlers.ScenarioAgent.Instance.SetSceneModeEventSignal.WaitOne(10000));

            Assert.Equal(8, (int)JObject.Parse(Send("GetSceneStatus").Payload)["stype"]);
            Assert.Equal("4", _service.Send("Vantage.SmartEngineColorManager", "GetColorManagerState").Payload);
        }

        [Fact]
        public void ASwitchBetweenManualAndAutoIsToldAndOneBetweenScenesIsNot()
        {
            Send("SetSceneMode", "3");
            var told = _service.Fired.Count(e => e.Name == "Evritra.SmartScenarioAutoManualModeChangeEvent");

            Send("SetSceneMode", "4");
            Send("SetSceneMode", "2");

            var switches = _service.Fired.Where(e => e.Name == "Evritra.SmartScenarioAutoManualModeChangeEvent").ToList();
            Assert.Equal(told + 1, switches.Count);
            Assert.Equal(2, (int)JObject.Parse(switches.Last().EventArgs)["stype"]);
        }

        [Fact]
        public void UnloadingTheClientResetsTheEngine()
        {
            Send("SetSceneMode", "6");

            Addin.OnCustomEvents(new Evritra.VantageService.Utilities.EventHub.EventArgs.Event { Name = "UnloadBaiyingEvent" });

            var status = JObject.Parse(Send("GetSceneStatus").Payload);
            Assert.Equal(2, (int)status["chgtype"]);
            Assert.Equal(3, (int)status["stype"]);
        }

        [Fact]
        public void ClosedTipsAreNoLongerShown()
        {
            Send("CloseTips");

            Assert.Equal(0, (int)JObject.Parse(Send("GetSceneStatus").Payload)["isshowtips"]);
        }

        [Fact]
        public void AnUnknownCommandIsNotSupported()
        {
            Assert.Equal(404, Send("Fly").ErrorCode);
        }
    }
}
