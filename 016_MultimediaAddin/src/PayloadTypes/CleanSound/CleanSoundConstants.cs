/*
 * Command names and payload strings for the CleanSound contract: dictionary keys, result texts,
 * audio-mode names, the change-event name, and registry value names under one relative key.
 */
namespace MultimediaAddin.PayloadTypes.CleanSound
{
    public static class CleanSoundCommands
    {
        /// <summary>
        /// Apart from Get-CleanSoundConnection and Reset-AudioProfile, these verbs repeat
        /// DolbyCommands' texts, and ContractName is what separates the two sets.
        /// </summary>
        public const string ContractName = "SystemManagement.CleanSound";
        public const string GetCapability = "Get-Capability";
        public const string GetAudioProfileState = "Get-AudioProfileState";
        public const string GetAudioProfileStateChange = "Get-AudioProfileStateChange";
        public const string SetAudioProfileState = "Set-AudioProfileState";
        public const string GetCleanSoundConnection = "Get-CleanSoundConnection";
        public const string ResetAudioProfile = "Reset-AudioProfile";
    }

    public static class CleanSoundConstants
    {
        /// <summary>
        /// TrueStr and FalseStr match the output of bool.ToString(), so bool.Parse accepts both.
        /// </summary>
        public const string TrueStr = "True";
        public const string FalseStr = "False";
        public const string NotSupportStr = "NotSupport";
        public const string ErrorStr = "Error";
        public const string DurationKey = "Duration";
        public const string RefreshKey = "Refresh";
        public const string IsCleanSoundSupportedKey = "IsCleanSoundSupported";
        public const string SupportedModesKey = "SupportedModes";
        public const string DeviceTypeKey = "DeviceType";
        public const string SpeakerDeviceNameKey = "SpeakerDeviceName";
        public const string IsEnabledKey = "IsAudioProfileEnabled";
        public const string CurrentAudioProfileKey = "CurrentAudioProfile";
        public const string VoIPStatusKey = "VoIPStatus";
        public const string ErrorCodeKey = "ErrorCode";
        public const string SourceKey = "Source";
        public const string UWPStr = "UWP";
        public const string VOICEStr = "VOICE";
        /// <summary>
        /// Movie, Music, Games and Voip match the SceneCategory member names exactly, including the
        /// Games and Voip spellings; Off and Headphone have no SceneCategory counterpart.
        /// </summary>
        public const string ModeOff = "Off";
        public const string ModeMusic = "Music";
        public const string ModeMovie = "Movie";
        public const string ModeGaming = "Games";
        public const string ModeVoIP = "Voip";
        public const string ModeHeadphone = "Headphone";
        /// <summary>
        /// The event name is ContractName with .SettingChanged appended, written out in full.
        /// </summary>
        public const string StateChangedEvent = "SystemManagement.CleanSound.SettingChanged";
        /// <summary>
        /// A relative path with no hive; the four items below are value names under it.
        /// </summary>
        public const string CleanSoundRegKey = "Software\\Evritra\\VantageService\\AddinData\\MultimediaAddin\\CleanSound";
        public const string ActiveProfileKeyItem = "ActiveProfile";
        public const string isOptimizationWorkingItem = "isOptimizationWorking";
        public const string previousModeItem = "previousMode";
        public const string currentHeadphoneModeItem = "currentHeadphoneMode";
    }
}
