using Evritra.VantageService.Utilities.SerializeUtil;

namespace ThinkKBDAddin.PayloadTypes.QuickClean
{
    /// <summary>
    /// Contract and command names of QuickClean; no caller in the repository spells them, so they are the
    /// responder's and the handlers' own names.
    /// </summary>
    public class QuickCleanConstants
    {
        public string ContractName { get; private set; }
        public string CommandName_GetIsSupport { get; private set; }
        public string CommandName_GetLockState { get; private set; }
        public string CommandName_GetTimeRemaining { get; private set; }
        public string CommandName_SetLockTime { get; private set; }

        public static QuickCleanConstants Get { get; } = new QuickCleanConstants
        {
            ContractName = "QuickCleanHandler",
            CommandName_GetIsSupport = "GetIsSupport",
            CommandName_GetLockState = "GetLockState",
            CommandName_GetTimeRemaining = "GetTimeRemaining",
            CommandName_SetLockTime = "SetLockTime",
        };
    }

    public class Capability
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class CapabilityRequest : Serialization<CapabilityRequest>
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
