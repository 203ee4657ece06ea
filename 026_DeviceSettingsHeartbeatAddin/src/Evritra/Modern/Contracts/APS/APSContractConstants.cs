/*
 * Supplies the string literals of the SystemManagement.APS contract: its name and version, command
 * names, payload data-type names, and setting and capability keys. The Get accessor builds one
 * instance on first use with an object initializer, caches it in a static field, and returns that
 * same object afterwards. Every property has a private setter, so only that initializer assigns
 * them and callers can only read. Callers must use the values rather than the property names:
 * szNumberofHDDs yields "HDD" and szSensitivitySetting yields "ManualSensitivitySetting", while
 * every other sz value equals its property name without the sz prefix.
 */
namespace Evritra.Modern.Contracts.APS
{
    /// <summary>
    ///     APS Contract Constants
    /// </summary>
    public class APSContractConstants
    {
        /// <summary>
        /// This field is null until Get is first read, after which the ?? in Get returns the cached
        /// instance. Nothing in this class resets it.
        /// </summary>
        private static APSContractConstants _contractConstants;

        /// <summary>
        ///     APS Contract Command, ContractName, DataType string literals.
        /// </summary>
        public static APSContractConstants Get => _contractConstants ?? (_contractConstants = new APSContractConstants
        {
            ContractName = "SystemManagement.APS",
            ContractVersion = "1.0.0.0",
            CommandNameGetCapabilities = "Get-Capability",
            CommandNameSetAPSSettings = "Set-APSSetting",
            CommandNameGetAPSSettings = "Get-APSSetting",
            CommandNameSendSnoozeCommand = "Send-SnoozeCommand",
            CommandNameLaunchCPLCommand = "Run-CPLCommand",
            CommandNameGetShockStatus = "Get-ShockStatus",
            CommandNameUnloadDriverDLL = "UnloadAPSDriver",
            DataTypeCapabilityResponse = "CapabilityResponse",
            DataTypeAPSRequest = "APSSettingsRequest",
            DataTypeAPSResponse = "APSSettingsResponse",
            DataTypeCommonResponse = "CommonResponse",
            szIsAPSInstalled = "IsAPSInstalled",
            szSensorStatus = "SensorStatus",
            szPenAbility = "PenAbility",
            szTouchAbility = "TouchAbility",
            szPSensorAbility = "PSensorAbility",
            szNumberofHDDs = "HDD",
            szIsAPSEnabled = "IsAPSEnabled",
            szSensitivityRange = "SensitivityRange",
            szSensitivitySetting = "ManualSensitivitySetting",
            szAutoDisable = "AutoDisable",
            szSnoozeSetting = "SnoozeSetting",
            szSnoozeTime = "SnoozeTime",
            szPenSetting = "PenSetting",
            szPenDelayTime = "PenDelayTime",
            szTouchSetting = "TouchSetting",
            szPSensorSetting = "PSensorSetting",
            szShockStatus = "ShockStatus",
            szPrevShockStatus = "PrevShockStatus"
        });

        /// <summary>
        /// These two values identify the contract as a whole rather than any one command;
        /// ContractVersion is a four-part dotted string.
        /// </summary>
        public string ContractName { get; private set; }
        public string ContractVersion { get; private set; }

        /// <summary>
        /// Command values are dash-joined verb-noun strings such as "Get-Capability". The exception
        /// is CommandNameUnloadDriverDLL, whose value "UnloadAPSDriver" has no dash. The get and
        /// set setting commands share the noun "APSSetting".
        /// </summary>
        public string CommandNameGetCapabilities { get; private set; }
        public string CommandNameGetAPSSettings { get; private set; }
        public string CommandNameSetAPSSettings { get; private set; }
        public string CommandNameSendSnoozeCommand { get; private set; }
        public string CommandNameLaunchCPLCommand { get; private set; }
        public string CommandNameGetShockStatus { get; private set; }
        public string CommandNameUnloadDriverDLL { get; private set; }

        /// <summary>
        /// Each DataType value is spelled the same as one of the payload classes in this namespace:
        /// APSSettingsRequest, APSSettingsResponse, CapabilityResponse and CommonResponse.
        /// </summary>
        public string DataTypeCommonResponse { get; private set; }
        /// <summary>
        /// Request format
        /// <APSSettingsRequest>
        /// <SettingList>
        /// <ManualSensitivitySetting>3</ManualSensitivitySetting>
        /// <SnoozeTime>30</SnoozeTime>
        /// <PenDelayTime>3</PenDelayTime>
        /// </SettingList>
        /// </APSSettingsRequest>
        /// </summary>
        public string DataTypeAPSRequest { get; private set; }

        /// <summary>
        /// Response format
        /// <APSSettingsResponse>
        /// <SettingList>
        /// <ManualSensitivitySetting>3</ManualSensitivitySetting>
        /// <SnoozeTime>30</SnoozeTime>
        /// <PenDelayTime>3</PenDelayTime>
        /// </SettingList>
        /// </APSSettingsResponse>
        /// </summary>
        public string DataTypeAPSResponse { get; private set; }
        /// <summary>
        /// This property has no format sample; its value matches the CapabilityResponse class,
        /// whose list holds key/value Capability items.
        /// </summary>
        public string DataTypeCapabilityResponse { get; private set; }

        /// <summary>
        /// IsAPSInstalled
        /// </summary>
        public string szIsAPSInstalled { get; private set; }
        /// <summary>
        /// SensorStatus
        /// </summary>
        public string szSensorStatus { get; private set; }
        /// <summary>
        /// PenAbility
        /// </summary>
        public string szPenAbility { get; private set; }
        /// <summary>
        /// TouchAbility
        /// </summary>
        public string szTouchAbility { get; private set; }
        /// <summary>
        /// PSensorAbility
        /// </summary>
        public string szPSensorAbility { get; private set; }
        /// <summary>
        /// NumberofHDDs
        /// </summary>
        public string szNumberofHDDs { get; private set; }
        /// <summary>
        /// IsAPSEnabled
        /// </summary>
        public string szIsAPSEnabled { get; private set; }
        /// <summary>
        /// SensitivityRange
        /// </summary>
        public string szSensitivityRange { get; private set; }
        /// <summary>
        /// ManualSensitivitySetting
        /// </summary>
        public string szSensitivitySetting { get; private set; }
        /// <summary>
        /// AutoDisable
        /// </summary>
        public string szAutoDisable { get; private set; }
        /// <summary>
        /// SnoozeSetting
        /// </summary>
        public string szSnoozeSetting { get; private set; }
        /// <summary>
        /// szSnoozeTime
        /// </summary>
        public string szSnoozeTime { get; private set; }
        /// <summary>
        /// PenSetting
        /// </summary>
        public string szPenSetting { get; private set; }
        /// <summary>
        /// PenDelayTime
        /// </summary>
        public string szPenDelayTime { get; private set; }
        /// <summary>
        /// TouchSetting
        /// </summary>
        public string szTouchSetting { get; private set; }
        /// <summary>
        /// PSensorSetting
        /// </summary>
        public string szPSensorSetting { get; private set; }
        /// <summary>
        /// ShockStatus
        /// </summary>
        public string szShockStatus { get; private set; }
        /// <summary>
        /// PrevShockStatus
        /// </summary>
        public string szPrevShockStatus { get; private set; }
    }
}
