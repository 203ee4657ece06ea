/*
 * Describes the shape of a noise-cancellation status reply for Json.NET, using a generic
 * serialization base typed on this class itself. The properties are plain get/set with no
 * validation, so whatever the producer assigns is emitted unchanged. Several flags are ints rather
 * than bools and carry numbered states.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace SmartNoiseCancelledAddin
{
    [JsonObject]
    public class NoiseCancelledStatusResponse : Serialization<NoiseCancelledStatusResponse>
    {
        /// <summary>
        /// An int rather than a bool, so it can carry more than two states. No range is enforced
        /// here.
        /// </summary>
        public int MicrophoneStatus { get; set; }
        public bool SpeakerStatus { get; set; }
        public bool MeetingStatus { get; set; }
        public bool VoiceIdStatus { get; set; }
        public bool IsSupportSpeaker { get; set; }
        public bool IsSupportRawMode { get; set; }
        public bool IsSupportSpacialMode { get; set; }
        public bool IsSupportVoiceIdMode { get; set; }
        public bool IsSupportVoiceIdInHearset { get; set; }
        public bool HeadsetStatus { get; set; }
        public bool VoiceIdEnabled { get; set; }
        public bool SpacialModeEnabled { get; set; }
        public bool SharedModeEnabled { get; set; }
        public bool IsSupportSharedMode { get; set; }
        //必须小于等于Ex接口下返回的当前NC引擎插件ID.
        public int NCVendor { get; set; }
        //用于mic小窗页面NC开关部分的显示.
        public bool MicPageEnable { get; set; }
        //区分小窗页面的NC左右小按钮的功能（NC or VoiceID）
        public bool IsMicModeVoiceID { get; set; }
        //区分是否在VoiceID场景下
        public bool IsMicSetVoiceID { get; set; }
        //Tws耳机在Mic小窗VoiceID场景页面下的当前状态0 未注册，1 录音中，2 识别中，3 录音完成 4 录音失败
        public int TwsMicVoiceIDUIStatus { get; set; }
        //AutoRegister(0 not support, 1 support)
        public int IsSupportAutoRegister { get; set; }
        //AutoRecordSwitchStatus(0 not turned on, 1 turned on)
        public int AutoRecordSwitchStatus { get; set; }
        /// <summary>
        /// Json.NET uses the property name as the JSON key unless told otherwise, so renaming this
        /// property changes the serialized output.
        /// </summary>
        public bool IsSupportFarfiledMode { get; set; }
        //是否显示去除人声开关
        public bool IsShowClearVoiceFlag { get; set; }
    }
}
