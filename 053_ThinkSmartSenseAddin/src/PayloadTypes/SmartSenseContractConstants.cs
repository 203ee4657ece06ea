/*
 * Holds every string the SmartSense contract uses on the wire and in the registry: the contract
 * name and version, the command names RequestDispatcher matches, and the keys under which
 * capabilities and settings travel. One lazily built instance is shared through Get. Fixed
 * properties get their values from initializers, and the rest are filled once by the object
 * initializer inside Get. The setters are private and only that initializer writes them, so the
 * values stay fixed after the first Get. Changing any text changes what callers must send or will
 * receive.
 */
using System;

namespace ThinkSmartSenseAddin.PayloadTypes
{
    /// <summary>
    /// Contains the SmartSense contract constants
    /// </summary>
    public sealed class SmartSenseContractConstants
    {
        // Singleton instance
        private static SmartSenseContractConstants _contractConstants;
        // Singleton instance Getter
        public static SmartSenseContractConstants Get
        {
            // The first read builds and caches the instance; later reads find it non-null and
            // return the cached object, so all callers share one set of values.
            get
            {
                if (_contractConstants == null)
                {
                    // The get-only properties with initializers, such as ContractName, are already
                    // set when the constructor runs; this object initializer then fills every
                    // private-set property, which it may do because it runs inside the class.
                    _contractConstants = new SmartSenseContractConstants
                    {
                        CommandNameGetICSetting = "Get-IntelligentCoolingSetting",
                        CommandNameSetICSetting = "Set-IntelligentCoolingSetting",
                        CommandNamePSCMonitor = "Monitor-PSCState",
                        String_MachineGen = "Gen",
                        szDYTCVersion = "DYTCVersion",
                        szIsITSSvcRunning = "ITSSvcRunning",
                        szIsPMDrvInstalled = "PMDrvInstalled",
                        szIsEMDrvInstalled = "EMDrvInstalled",
                        szMWS = "MWS",
                        szSTD = "STD",
                        szCQL = "CQL",
                        szTIO = "TIO",
                        szMYH = "MYH",
                        szSTP = "STP",
                        szCQH = "CQH",
                        szDCC = "DCC",
                        szSFN = "SFN",
                        szDMC = "DMC",
                        szFHP = "FHP",
                        szIFC = "IFC",
                        szMMC = "MMC",
                        szMSC = "MSC",
                        szPSC = "PSC",
                        szAMT = "AMT",
                        szAutomatic = "Auto",
                        szOptimized = "Optimized",
                        szCool = "Cool",
                        szPerformance = "Performance",
                        szTablet = "Tablet",
                        szTent = "Tent",
                        szLayflat = "Layflat",
                        szToast = "Toast",
                        szITSDescriptionType = "ITSDescriptionType",
                        szDGPUOFF = "dGPUOFF",
                        regPathSmartSensePlugin = "SOFTWARE\\Evritra\\ImController\\PluginData\\ThinkSmartSensePlugin",
                        szPowerControllerSetting = "PowerControllerSetting",
                        szDisplayBrightnessControlSetting = "DisplayBrightnessControlSetting",
                        szBalancedModeState = "BalancedModeState",
                        szDispatcher = "Dispatcher",
                        szPowerMode = "PowerMode",
                        szBGPR = "BGPR",
                        szEnergySaver = "EnergySaver",

                        CommandName_GetHPDSettings = "Get-HPDSettings",
                        CommandName_SetHPDSetting = "Set-HPDSetting",
                        CommandName_GetHPDAdvancedSettings = "Get-HPDAdvancedSettings",
                        CommandName_SetHPDAdvancedSetting = "Set-HPDAdvancedSetting",
                        CommandName_GetSystemDisplayOFFTime = "Get-SystemDisplayOFFTime",
                        CommandName_ResetHPDSettings = "Reset-HPDSettings",
                        szGlobal = "Global",
                        szApproach = "Approach",
                        szApproachDistance = "ApproachDistance",
                        szPresentLeave = "PresentLeave",
                        szLeaveWait = "LeaveWait",
                        szDisplayTimer = "DisplayTimer",
                        szFacialFeatureRegistered = "FacialFeatureRegistered",
                        szAutoAdjustDistance = "AutoAdjust",
                        szVideoPause = "Video",
                        szSite = "Site",
                        szCameraDetectAssistCapability = "CameraDetectCapability",
                        szCameraDetectAssist = "CameraDetect",
                        szLeaveDistance = "LeaveDistance",
                        szSensorType = "SensorType",
                        szSensorVersion = "SensorVersion",
                        szOverrideWindowsTimer = "OverrideWindowsTimer",
                        szAdvancedAttentionTrackingSetting = "AdvancedSetting",
                        szADWithExtDisp = "ADWithExtDisp",
                        szFaceSensing = "FaceSensing",
                        szLeaveWithExtDisp = "LeaveWithExtDisp",
                        szApproachWithExtDisp = "ApproachWithExtDisp",
                        szCameraAssist = "CameraAssist",
                        keyName_DisplayTimer_AC = "DisplayTimerAC",
                        keyName_DisplayTimer_DC = "DisplayTimerDC",
                        szEllipticHPDSetting = "EllipticSetting",
                        szLeave = "Leave",
                        szLeaveTimer = "LeaveTimer",
                        szAttentionTracking = "AttentionTracking",
                        szAttentionTrackingTimer = "AttentionTrackingTimer",
                        szAttentionTrackingAC = "AttentionTrackingAC",
                        szAttentionTrackingDim = "AttentionTrackingDim",
                        szRegPathEllipticHpdConfigUnderSoftwareKey = "SOFTWARE\\\\Elliptic Labs\\\\Virtual Lock Sensor",
                        szRegPathEllipticHpdConfigUnderSystemKey = "SYSTEM\\\\CurrentControlSet\\\\Services\\\\ElabsVPS",

                        CommandNameGetSmartSenseSetting = "Get-SmartSenseSetting",
                        CommandNameSetSmartSenseSetting = "Set-SmartSenseSetting",
                        CommandNameGetNeverMode = "Get-NeverMode",
                        CommandNameOpenControlPanel = "OpenControlPanel",
                        CommandNameGetAutoKBDBacklight = "Get-AutoKBDBacklight",
                        CommandNameAutoKBDLightIM = "Get-AutoKBDLightIM",

                        szSmartSenseFeature = "SmartSenseFeature",
                        szIsSmartSenseEnabled = "IsSmartSenseEnabled",
                        szWalkingMode = "WalkingMode",
                        szBrowsingMode = "BrowsingMode",
                        szBrowsingModeTime = "BrowsingModeTime",
                        szFacedownMode = "FacedownMode",
                        szNeverMode = "NeverMode",
                        szHPD = "HPDSetting",
                        szHPDCapability = "HumanPresenceDetection",
                        szEllipticHPDSupported = "IsElipticHPDSupported",
                        szControlPanel = "OpenControlPanel",
                        szAutoKeyboardBacklightControl = "AutoKeyboardBacklightControl",
                        szAutoModeEnabled = "IsAutoModeEnabled",
                        szAutoModeOn = "IsAutoModeOn"
                    };
                }
                return _contractConstants;
            }
        }

        /// <summary>
        /// Outer key of RequestDispatcher's map; a Request whose Contract differs, even only in
        /// letter case, gets the 404 Response.
        /// </summary>
        public string ContractName { get; } = "SystemManagement.SmartSense";
        public string ContractVersion { get; } = "2.0.0.0";
        /// <summary>
        /// Command name mapped to CommonCommand's capability handler.
        /// </summary>
        public string CommandGetCapabilities { get; } = "Get-Capability";
        /// <summary>
        /// These texts equal the payload class names, e.g. "SmartSenseSettingsResponse" names the
        /// class of that name in this namespace.
        /// </summary>
        public string DataTypeSmartSenseResult { get; } = "SmartSenseSettingsResponse";
        public string DataTypeSmartSenseRequest { get; } = "SmartSenseSettingsRequest";
        public string DataTypeCommonResponse { get; } = "CommonResponse";
        public string DataTypeCapabilityResponse { get; } = "CapabilityResponse";
        public string szVersion { get; } = "Version";
        /// <summary>
        /// Registry subkey path relative to a hive; each doubled backslash in the literal is a C#
        /// escape, so the stored string has single separators.
        /// </summary>
        public string registry_path_addin_data { get; } = "SOFTWARE\\Evritra\\VantageService\\AddinData\\ThinkSmartSenseAddin";

        #region SmartSense command name
        /// <summary>
        /// Command names in Get-/Set- form, matched exactly by the dispatcher;
        /// Get-SmartSenseSetting and Get-NeverMode both reach the same get handler there.
        /// </summary>
        public string CommandNameGetSmartSenseSetting { get; private set; }
        public string CommandNameSetSmartSenseSetting { get; private set; }
        public string CommandNameGetNeverMode { get; private set; }
        /// <summary>
        /// Holds the same text as szControlPanel, so a comparison against either constant accepts
        /// the same string.
        /// </summary>
        public string CommandNameOpenControlPanel { get; private set; }
        public string CommandNameGetAutoKBDBacklight { get; private set; }
        public string CommandNameAutoKBDLightIM { get; private set; }

        #endregion

        #region SmartSense key string
        /// <summary>
        /// Key of the first capability entry CommonCommand sends.
        /// </summary>
        public string szSmartSenseFeature { get; private set; }
        public string szIsSmartSenseEnabled { get; private set; }
        public string szWalkingMode { get; private set; }
        public string szFacedownMode { get; private set; }
        public string szNeverMode { get; private set; }
        public string szHPD { get; private set; }
        /// <summary>
        /// Capability key for the HPD entry, holding "HumanPresenceDetection"; separate from szHPD,
        /// which holds "HPDSetting".
        /// </summary>
        public string szHPDCapability { get; private set; }
        public string szEllipticHPDSupported { get; private set; }
        public string szEllipticHPDSetting { get; private set; }
        public string szControlPanel { get; private set; }
        public string szBrowsingMode { get; private set; }
        public string szBrowsingModeTime { get; private set; }
        /// <summary>
        /// Capability key paired with the agent's keyboard backlight result.
        /// </summary>
        public string szAutoKeyboardBacklightControl { get; private set; }
        public string szAutoModeEnabled { get; private set; }
        public string szAutoModeOn { get; private set; }
        #endregion

        #region ITS command name
        /// <summary>
        /// Names of the Intelligent Cooling get and set commands in RequestDispatcher's map.
        /// </summary>
        public string CommandNameGetICSetting { get; private set; }
        public string CommandNameSetICSetting { get; private set; }
        public string CommandNamePSCMonitor { get; private set; }
        #endregion

        #region ITS key string

        /// <summary>
        /// Capability key "Gen", paired with the machine generation as a decimal string.
        /// </summary>
        public string String_MachineGen { get; private set; }
        /// <summary>
        /// With the two driver keys and the service key below, these carry the inputs CommonCommand
        /// reports before deciding whether the feature probes run: the DYTC version number and
        /// "True"/"False" flags.
        /// </summary>
        public string szDYTCVersion { get; private set; }
        public string szIsITSSvcRunning { get; private set; }
        public string szIsPMDrvInstalled { get; private set; }
        public string szIsEMDrvInstalled { get; private set; }
        public string szSTD { get; private set; }
        /// <summary>
        /// Feature keys such as CQL, TIO, FHP, AMT and MWS are sent with "False" whenever
        /// CommonCommand's readiness check fails.
        /// </summary>
        public string szCQL { get; private set; }
        public string szTIO { get; private set; }
        public string szMYH { get; private set; }
        public string szSTP { get; private set; }
        public string szCQH { get; private set; }
        public string szDCC { get; private set; }
        public string szSFN { get; private set; }
        public string szDMC { get; private set; }
        public string szFHP { get; private set; }
        public string szIFC { get; private set; }
        /// <summary>
        /// Prefix only: CommonCommand appends szCool, szOptimized or szPerformance to form
        /// "MMCCool", "MMCOptimized" and "MMCPerformance".
        /// </summary>
        public string szMMC { get; private set; }
        public string szMSC { get; private set; }
        public string szPSC { get; private set; }
        public string szAMT { get; private set; }
        public string szMWS { get; private set; }
        /// <summary>
        /// szAutomatic holds "Auto", so any key built from it carries that shorter text rather than
        /// the property name.
        /// </summary>
        public string szAutomatic { get; private set; }
        public string szOptimized { get; private set; }
        public string szCool { get; private set; }
        public string szPerformance { get; private set; }
        public string szTablet { get; private set; }
        public string szTent { get; private set; }
        public string szLayflat { get; private set; }
        public string szToast { get; private set; }
        public string szITSDescriptionType { get; private set; }
        /// <summary>
        /// Subkey path relative to a hive, a different location from registry_path_addin_data.
        /// </summary>
        public string regPathSmartSensePlugin { get; private set; }
        /// <summary>
        /// The text "dGPUOFF" starts lower-case unlike the property name; the text, not the name,
        /// is what goes on the wire.
        /// </summary>
        public string szDGPUOFF { get; private set; }
        public string szPowerControllerSetting { get; private set; }
        public string szDisplayBrightnessControlSetting { get; private set; }
        public string szBalancedModeState { get; private set; }
        public string szDispatcher { get; private set; }
        /// <summary>
        /// Capability key whose value is the agent's power mode string, or "0x00000000" when the
        /// readiness check fails.
        /// </summary>
        public string szPowerMode { get; private set; }
        public string szBGPR { get; private set; }
        public string szEnergySaver { get; private set; }

        #endregion

        #region HPD command name
        /// <summary>
        /// Get-HPDSettings, Set-HPDSetting, Get-HPDAdvancedSettings, Set-HPDAdvancedSetting and
        /// Reset-HPDSettings route to HPDCommand's get, set, advanced get, advanced set and reset
        /// handlers.
        /// </summary>
        public string CommandName_GetHPDSettings { get; private set; }
        public string CommandName_SetHPDSetting { get; private set; }
        public string CommandName_GetHPDAdvancedSettings { get; private set; }
        public string CommandName_SetHPDAdvancedSetting { get; private set; }
        public string CommandName_GetSystemDisplayOFFTime { get; private set; }
        public string CommandName_ResetHPDSettings { get; private set; }
        #endregion

        #region HPD key string
        /// <summary>
        /// HPD setting keys; their texts are what go on the wire, and names and texts differ in
        /// places, e.g. szAutoAdjustDistance holds "AutoAdjust" and szVideoPause holds "Video".
        /// </summary>
        public string szGlobal { get; private set; }
        public string szApproach { get; private set; }
        public string szApproachDistance { get; private set; }
        public string szPresentLeave { get; private set; }
        public string szLeaveWait { get; private set; }
        public string szDisplayTimer { get; private set; }

        /// <summary>
        /// AC and DC variants of the display timer key differ only by suffix: "DisplayTimerAC" and
        /// "DisplayTimerDC".
        /// </summary>
        public string keyName_DisplayTimer_AC { get; private set; }
        public string keyName_DisplayTimer_DC { get; private set; }
        public string szFacialFeatureRegistered { get; private set; }
        public string szVideoPause { get; private set; }
        public string szAutoAdjustDistance { get; private set; }
        public string szSite { get; private set; }
        /// <summary>
        /// Two separate keys: szCameraDetectAssistCapability holds "CameraDetectCapability" and
        /// szCameraDetectAssist holds "CameraDetect"; neither text contains "Assist".
        /// </summary>
        public string szCameraDetectAssistCapability { get; private set; }
        public string szCameraDetectAssist { get; private set; }
        public string szLeaveDistance { get; private set; }
        public string szSensorType { get; private set; }
        public string szSensorVersion { get; private set; }
        public string szOverrideWindowsTimer { get; private set; }
        public string szAdvancedAttentionTrackingSetting { get; private set; }
        public string szADWithExtDisp { get; private set; }
        public string szFaceSensing { get; private set; }
        public string szLeaveWithExtDisp { get; private set; }
        public string szApproachWithExtDisp { get; private set; }
        public string szCameraAssist { get; private set; }

        /// <summary>
        /// Leave and attention-tracking keys hold texts equal to their names without the sz prefix,
        /// e.g. szAttentionTrackingDim is "AttentionTrackingDim".
        /// </summary>
        public string szLeave { get; private set; }
        public string szLeaveTimer { get; private set; }
        public string szAttentionTracking { get; private set; }
        public string szAttentionTrackingTimer { get; private set; }
        public string szAttentionTrackingAC { get; private set; }
        public string szAttentionTrackingDim { get; private set; }
        /// <summary>
        /// Registry paths for elliptic HPD configuration, one under a SOFTWARE subkey and one under
        /// a SYSTEM services subkey; both are set in Get like the other private-set properties.
        /// </summary>
        public string szRegPathEllipticHpdConfigUnderSoftwareKey { get; private set; }
        public string szRegPathEllipticHpdConfigUnderSystemKey { get; private set; }
        #endregion


    }
}
