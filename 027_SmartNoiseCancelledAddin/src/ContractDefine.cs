/*
 * Defines the string identifiers for two contracts. Each class pairs a ContractName with the
 * action names used under it. Nothing here holds state or logic, so editing a value changes the
 * exact string that callers compare or send for that action.
 */
namespace SmartNoiseCancelledAddin
{
    /// <summary>
    /// Action names for the noise-cancellation contract. Each constant's value matches its own
    /// identifier, but only the literal is used at run time. Renaming a constant therefore leaves
    /// the wire string unchanged, and editing a literal changes it.
    /// </summary>
    public class ContractConstants
    {
        /// <summary>
        /// Identifies the contract as a whole, separate from the per-action names that follow.
        /// </summary>
        public const string ContractName = "Vantage.SmartNoiseCancelledAddin";

        public const string GetNoiseCancelledAbility = "GetNoiseCancelledAbility";
        public const string GetNoiseCancelledStatus = "GetNoiseCancelledStatus";
        public const string RecordStatusCheck = "RecordStatusCheck";
        public const string BeginRecordVoiceId = "BeginRecordVoiceId";
        public const string StopRecordVoiceId = "StopRecordVoiceId";
        public const string FinishRecordVoiceId = "FinishRecordVoiceId";
        public const string InterruptRecordVoiceId = "InterruptRecordVoiceId";
        public const string BeginPlayVoiceId = "BeginPlayVoiceId";
        public const string SetPlayVoiceIdProgress = "SetPlayVoiceIdProgress";
        public const string SetMicrophoneStatus = "SetMicrophoneStatus";
        public const string SetSpeakerStatus = "SetSpeakerStatus";
        public const string SceneEvent = "SceneEvent";
        public const string SetMeetingStatus = "SetMeetingStatus";
        public const string RemoveVoiceId = "RemoveVoiceId";
        public const string GetVendorID = "GetVendorID";
        public const string SetAutoRecordSwitch = "SetAutoRecordSwitch";
        public const string CalcDeviceIsSMB = "CalcDeviceIsSMB";
        public const string GetVantageType = "GetVantageType";
    }
    /// <summary>
    /// Action names for the earphone contract. The first group uses PascalCase values and the group
    /// after the blank line uses lowercase values with underscores. Every value is matched as a
    /// literal string, so spelling and case must be kept exactly as written.
    /// </summary>
    public class ContractEarphoneTWS
    {
        public const string ContractName = "Vantage.SmartEngine.EarphoneTWS";

        public const string Connect = "Connect";
        public const string GetStatus = "GetStatus";
        public const string GetBattery = "GetBattery";
        public const string SetEarphone = "SetEarphone";
        public const string SimulateLowBattery = "SimulateLowBattery";
        public const string SimulateLowBatteryEx = "SimulateLowBatteryEx";
        public const string ToastPopupMsg = "ToastPopupMsg";
        public const string FirstBtConnect = "FirstBtConnect";
        public const string AudioToSetting = "AudioToSetting";
        public const string GetEarphoneTWSAbility = "GetEarphoneTWSAbility";

        public const string TapToPairUISendAction = "TapToPairUISendAction";
        public const string GetTapToPairAbility = "GetTapToPairAbility";
        public const string set_taptopair_switch = "set_taptopair_switch";
        public const string get_taptopair_switch = "get_taptopair_switch";
        public const string test_taptopair = "test_taptopair";
        public const string force_display_oobe_window = "force_display_oobe_window";
        public const string get_pcbtadapter_switch = "get_pcbtadapter_switch";
        public const string set_pcbtadapter_switch = "set_pcbtadapter_switch";
        public const string lauch_smart_connect = "lauch_smart_connect";
        public const string DeletePostOOBEQuietPeriodTS = "DeletePostOOBEQuietPeriodTS";
    }
}
