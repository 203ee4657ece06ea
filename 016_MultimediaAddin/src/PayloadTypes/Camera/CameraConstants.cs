/*
 * String and number constants shared by the camera contract: the contract and command names
 * carried in requests, payload data-type names, registry key paths, generic-control verbs,
 * per-camera setting keys and a default timeout. CameraLocation's zero, and therefore default,
 * value is All.
 */
namespace MultimediaAddin.PayloadTypes.Camera
{
    public static class CameraCommands
    {
        public const string ContractName = "SystemManagement.Camera";
        public const string GetCameraPrivacy = "Get-Camera-Privacy";
        public const string SetCameraPrivacy = "Set-Camera-Privacy";
        /// <summary>
        /// Same text as the Get-Capability commands of the CleanSound and AudioProfile contracts,
        /// so only ContractName tells them apart.
        /// </summary>
        public const string GetCameraCapability = "Get-Capability";
        public const string GetCameraBGBlurSettings = "Get-CameraBGBlurSettings";
        public const string SetCameraBGBlurSettings = "Set-CameraBGBlurSettings";
        public const string GetCameraPermission = "Get-CameraPermission";
        public const string HandleAppUninstall = "Handle-AppUninstall";
    }

    public static class CameraConstants
    {
        public const int GenericError = -1;
        /// <summary>
        /// This is the four-letter text NULL, not a null reference, so matching it needs a string
        /// comparison.
        /// </summary>
        public const string NullStr = "NULL";
        public const string ContractVersion = "1.0.0.0";
        public const string DataTypeSettingsBase = "SettingsBase";
        public const string DataTypeMmDictionary = "MmDictionary";
        public const string DataTypeGenericControl = "GenericControlType";
        public const string DataTypeCamInfo = "CameraInformation";
        public const string DataTypeCapabilityResponse = "CapabilityResponse";
        public const string DataTypeCameraResponse = "CameraResponse";
        public const string DataTypeMicrophoneSettingsResponse = "MicrophoneSettingsResponse";
        public const string DataTypeSpeakerSettingsResponse = "SpeakerSettingsResponse";
        public const string DataTypeAudioProfileStateResponse = "AudioProfileStateResponse";
        public const string DataTypeMicMuteSettingResponse = "MicMuteSettingResponse";
        /// <summary>
        /// Each key below is a full literal, not built from LmsKeyBase, so renaming the base means
        /// editing every path; the paths carry no hive, and the doubled backslashes are C# escapes
        /// for single ones.
        /// </summary>
        public const string LmsKeyBase = "SOFTWARE\\Evritra\\Multimedia.Subsystem";
        public const string LmsKeySet = "SOFTWARE\\Evritra\\Multimedia.Subsystem\\Settings";
        public const string LmsKeySetCamera = "SOFTWARE\\Evritra\\Multimedia.Subsystem\\Settings\\Camera";
        public const string LmsKeySetAudio = "SOFTWARE\\Evritra\\Multimedia.Subsystem\\Settings\\Audio";
        public const string LmsKeySetCore = "SOFTWARE\\Evritra\\Multimedia.Subsystem\\Settings\\Core";
        public const string AudioCmd = "SOFTWARE\\Evritra\\Audio\\Integrated";
        public const string NotifyType22 = "SYSTEM\\CurrentControlSet\\services\\IBMPMSVC\\Parameters2\\Type20\\Notification";
        /// <summary>
        /// Verbs come in 32, 64 and unsuffixed forms for each registry get or set, and string
        /// values have get verbs only.
        /// </summary>
        public const string GenericControlGetDword32 = "GET_REGISTRY_DWORD32";
        public const string GenericControlGetDword64 = "GET_REGISTRY_DWORD64";
        public const string GenericControlGetDwordAuto = "GET_REGISTRY_DWORD";
        public const string GenericControlSetDword32 = "SET_REGISTRY_DWORD32";
        public const string GenericControlSetDword64 = "SET_REGISTRY_DWORD64";
        public const string GenericControlSetDwordAuto = "SET_REGISTRY_DWORD";
        public const string GenericControlGetSz32 = "GET_REGISTRY_SZ32";
        public const string GenericControlGetSz64 = "GET_REGISTRY_SZ64";
        public const string GenericControlGetSzAuto = "GET_REGISTRY_SZ";
        public const string GenericControlIsDllLoaded = "IS_DLL_LOADED";
        public const string GenericControlLaunchScannersCameras = "LAUNCH_SCANNERS_CAMERAS";
        public const string GenericControlLaunchCameraProperties = "LAUNCH_CAMERA_PROPPAGE";
        /// <summary>
        /// 20000 ms is 20 seconds.
        /// </summary>
        public const int DefaultTimeoutMs = 20000;
        /// <summary>
        /// Front and rear keys mirror each other: the same six suffixes follow a front- or rear-
        /// prefix, so a key equals its location prefix joined to its suffix.
        /// </summary>
        public const string FrontAutoFocusIndex = "front-autofocus";
        public const string FrontFocusIndex = "front-focus";
        public const string FrontContrastIndex = "front-contrast";
        public const string FrontBrightnessIndex = "front-brightness";
        public const string FrontAutoExposureIndex = "front-autoexposure";
        public const string FrontExposureIndex = "front-exposure";
        public const string RearAutoFocusIndex = "rear-autofocus";
        public const string RearFocusIndex = "rear-focus";
        public const string RearContrastIndex = "rear-contrast";
        public const string RearBrightnessIndex = "rear-brightness";
        public const string RearAutoExposureIndex = "rear-autoexposure";
        public const string RearExposureIndex = "rear-exposure";
        /// <summary>
        /// Each of these keys has the same text as its constant name.
        /// </summary>
        public const string IsDebug = "IsDebug";
        public const string CameraBGBlurSupported = "CameraBGBlurSupported";
        public const string CameraBGBlurMode = "CameraBGBlurMode";
        public const string CameraBGBlurEnabled = "CameraBGBlurEnabled";
        public const string ErrorCode = "ErrorCode";
    }

    /// <summary>
    /// Because All is 0, an unset CameraLocation field reads as All.
    /// </summary>
    public enum CameraLocation
    {
        All = 0,
        Front = 1,
        Rear = 2
    }
}
