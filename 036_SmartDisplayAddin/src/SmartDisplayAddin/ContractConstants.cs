/*
 * Names of one contract and its request commands, kept as compile-time string constants so that
 * incoming command names can be compared against them.
 */
namespace SmartDisplayAddin
{
    public class ContractConstants
    {
        public const string ContractName = "Vantage.SmartEnginePerformance";

        public const string GetAbility = "GetAbility";
        public const string GetOCState = "GetOCState";
        public const string SetOCState = "SetOCState";
        public const string GetOCParam = "GetOCParam";
        public const string SetSRState = "SetSRState";
        public const string GetSRState = "GetSRState";
        public const string GetSupportXPower = "GetSupportXPower";
        public const string GetITSPowerMode = "GetITSPowerMode";
        public const string GetIsSMBMachine = "GetIsSMBMachine";

        /// <summary>
        /// The smart antenna values carry a hyphen, such as "Get-SmartAntennaAbility", while the
        /// identifiers do not. A request must carry the exact string value, since the other
        /// commands here are plain names with no hyphen.
        /// </summary>
        public const string GetSmartAntennaAbility        = "Get-SmartAntennaAbility";
        public const string GetSmartAntennaStatus         = "Get-SmartAntennaStatus";
        public const string SetSmartAntennaStatus = "Set-SmartAntennaStatus";
        public const string SetSmartAntennaMonitor = "Set-SmartAntennaMonitor";
        public const string TestSmartAntennaStatus = "Test-SmartAntennaStatus";
    }
}
