using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SmartScenarioAddin.Tests
{
    /// <summary>
    /// Drives Vantage.SmartEngineColorManager through the SmartColorAddin host; the panel is the TconSDK stand-in.
    /// </summary>
    [Collection("service")]
    public class SmartColorAddinTests
    {
        private const string Contract = "Vantage.SmartEngineColorManager";

        private readonly ServiceRouter _service;

        public SmartColorAddinTests(ServiceRouter service)
        {
            _service = service;
        }

        [Fact]
        public void AScenerySetIsReadBackAndAppliedAsItsGamut()
        {
            Assert.Equal("1", _service.Send(Contract, "GetColorManagerType").Payload);

            Assert.Equal("true", _service.Send(Contract, "SetColorManagerState", "2").Payload);

            Assert.Equal("2", _service.Send(Contract, "GetColorManagerState").Payload);
            Assert.Equal(3, (int)JObject.Parse(_service.Send(Contract, "GetColorManagerDetails").Payload)["GamutType"]);
        }

        [Fact]
        public void UnloadingTheClientResetsThePanelAndForgetsTheScenery()
        {
            _service.Send(Contract, "SetColorManagerState", "3");

            _service.ColorHost.DispatchEvent(new Event { Name = "UnloadBaiyingEvent" });

            var details = JObject.Parse(_service.Send(Contract, "GetColorManagerDetails").Payload);
            Assert.Equal(0, (int)details["ColorState"]);
            Assert.Equal(0, (int)details["GamutType"]);
        }
    }
}
