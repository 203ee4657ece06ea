/*
 * Command strings for the AudioProfile contract, plus the names of the WMI, Regedit and
 * AppScenario contracts, each followed by one command constant.
 */
namespace MultimediaAddin.PayloadTypes.Dolby
{
    public static class DolbyCommands
    {
        public const string ContractName = "SystemManagement.AudioProfile";
        /// <summary>
        /// Same text as the CleanSound and camera capability verbs, so it has to be paired with
        /// ContractName to tell them apart.
        /// </summary>
        public const string GetCapability = "Get-Capability";
        public const string GetAudioProfileState = "Get-AudioProfileState";
        public const string GetAudioProfileStateChange = "Get-AudioProfileStateChange";
        public const string GetCapabilityMetrics = "Get-CapabilityMetrics";
        public const string SetAudioProfileState = "Set-AudioProfileState";
        public const string HandleAppUninstall = "Handle-AppUninstall";
        public const string GetDolbyConnection = "Get-DolbyConnection";
        public const string ContractNameWMI = "SystemManagement.WMI";
        public const string GetThreeModeSupport = "Get-DolbyThreeMode";
        public const string ContractNameReg = "SystemManagement.Regedit";
        public const string SetForteMic = "Set-ForteMic";
        public const string ContractAppScenario = "SystemManagement.AppScenario";
        public const string SetFeatureStatus = "Set-FeatureStatus";
    }
}
