/*
 * Payload with the current mode and predicted scenario as integers, serialized through the
 * Serialization base type.
 */
using Evritra.VantageService.Utilities.SerializeUtil;

namespace SmartScenarioAddin.PayloadTypes
{
    public class ScenarioStatusResponse : Serialization<ScenarioStatusResponse>
    {
        public int CurrentMode { get; set; }
        public int PredictScenario { get; set; }
    }
}
