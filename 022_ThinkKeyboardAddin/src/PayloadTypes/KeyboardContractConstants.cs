/*
 * Holds the fixed strings of the keyboard contract: its name and version, the command names, the
 * payload data type names and the setting keys. All of them are created once by the Get accessor's
 * object initializer, and the private setters mean nothing outside this class can change a value
 * afterwards. Command names come in Get/Set pairs for backlight and Fn lock. The backlight, Fn
 * lock and all-settings reads also have OnSystemChange variants.
 */
namespace ThinkKeyboardAddin.PayloadTypes
{
    /// <summary>
    /// The DataType strings equal the class names CapabilityResponse, KeyboardSettingsRequest,
    /// KeyboardSettingsResponse and CommonResponse in this folder. They are literals, though, so
    /// renaming one of those classes does not update them.
    /// </summary>
    public class KeyboardContractConstants
    {
        #region Public Instance

        /// <summary>
        /// Instance
        /// </summary>
        private static KeyboardContractConstants _contractConstants;
        /// <summary>
        /// Lazily creates the shared instance on first read and returns it afterwards. There is no
        /// lock, so two threads reading it first at the same moment may each build an instance, and
        /// one may replace the other. Both carry identical literals, so callers see the same values
        /// either way.
        /// </summary>
        public static KeyboardContractConstants Get
        {
            get
            {
                // Some property names differ from their strings: ValueFnLockStatus holds "FnLock"
                // and ValueIntermediateDuration holds "IntermediateResponseDuration", so search by
                // the string value when tracing a key through payloads. A new constant needs both
                // a property below and an entry here, because nothing else in the class assigns
                // these properties.
                return _contractConstants ?? (_contractConstants = new KeyboardContractConstants
                {
                    ContractName = "SystemManagement.Keyboard",
                    ContractVersion = "1.0.0.0",
                    CommandNameGetAllSettings = "Get-All-Settings",
                    CommandNameGetAllSettingsOnSystemChange = "Get-All-SettingsOnSystemChange",
                    CommandNameGetCapabilities = "Get-Capability",
                    CommandNameGetBacklight = "Get-Backlight",
                    CommandNameGetBacklightOnSystemChange = "Get-BacklightOnSystemChange",
                    CommandNameSetBacklight = "Set-Backlight",
                    CommandNameGetPrimeKey = "Get-PrimeKey",
                    CommandNameGetFnLockStatus = "Get-FnLockStatus",
                    CommandNameGetFnLockStatusOnSystemChange = "Get-FnLockStatusOnSystemChange",
                    CommandNameSetFnLockStatus = "Set-FnLockStatus",
                    DataTypeCapabilityResponse = "CapabilityResponse",
                    DataTypeKeyboardRequest = "KeyboardSettingsRequest",
                    DataTypeKeyboardResponse = "KeyboardSettingsResponse",
                    DataTypeCommonResponse = "CommonResponse",
                    ValueKeyboardBacklightControl = "KeyboardBacklightControl",
                    ValueAutoKeyboardBacklightControl = "AutoKeyboardBacklightControl",
                    ValueKeyboardBacklightStatus = "KeyboardBacklightStatus",
                    ValueKeyboardBacklightLevel = "KeyboardBacklightLevel",
                    ValuePrimeKey = "PrimeKey",
                    ValueFnLockStatus = "FnLock",
                    ValueIntermediateDuration = "IntermediateResponseDuration"
                });
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// ContractName
        /// </summary>
        public string ContractName { get; private set; }

        /// <summary>
        /// ContractVersion
        /// </summary>
        public string ContractVersion { get; private set; }

        /// <summary>
        /// CommandNameGetCapabilities
        /// </summary>
        public string CommandNameGetCapabilities { get; private set; }

        /// <summary>
        /// CommandNameGetBacklight
        /// </summary>
        public string CommandNameGetBacklight { get; private set; }

        /// <summary>
        /// CommandNameGetBacklightOnSystemChange
        /// </summary>
        public string CommandNameGetBacklightOnSystemChange { get; private set; }

        /// <summary>
        /// CommandNameSetBacklight
        /// </summary>
        public string CommandNameSetBacklight { get; private set; }

        /// <summary>
        /// CommandNameGetPrimeKey
        /// </summary>
        public string CommandNameGetPrimeKey { get; private set; }

        /// <summary>
        /// CommandNameGetFnLockStatus
        /// </summary>
        public string CommandNameGetFnLockStatus { get; private set; }

        /// <summary>
        /// CommandNameGetFnLockStatusOnSystemChange
        /// </summary>
        public string CommandNameGetFnLockStatusOnSystemChange { get; private set; }

        /// <summary>
        /// CommandNameSetFnLockStatus
        /// </summary>
        public string CommandNameSetFnLockStatus { get; private set; }

        /// <summary>
        /// CommandNameGetAllSettings
        /// </summary>
        public string CommandNameGetAllSettings { get; private set; }

        /// <summary>
        /// CommandNameGetAllSettingsOnSystemChange
        /// </summary>
        public string CommandNameGetAllSettingsOnSystemChange { get; private set; }

        /// <summary>
        /// DataTypeCommonResponse
        /// </summary>
        public string DataTypeCommonResponse { get; private set; }

        /// <summary>
        /// DataTypeKeyboardRequest
        /// </summary>
        public string DataTypeKeyboardRequest { get; private set; }

        /// <summary>
        /// DataTypeKeyboardResponse
        /// </summary>
        public string DataTypeKeyboardResponse { get; private set; }

        /// <summary>
        /// DataTypeCapabilityResponse
        /// </summary>
        public string DataTypeCapabilityResponse { get; private set; }

        /// <summary>
        /// ValueKeyboardBacklightControl
        /// </summary>
        public string ValueKeyboardBacklightControl { get; private set; }

        /// <summary>
        /// ValueKeyboardBacklightStatus
        /// </summary>
        public string ValueKeyboardBacklightStatus { get; private set; }

        /// <summary>
        /// ValueKeyboardBacklightLevel
        /// </summary>
        public string ValueKeyboardBacklightLevel { get; private set; }

        /// <summary>
        /// ValueAutoKeyboardBacklightControl
        /// </summary>
        public string ValueAutoKeyboardBacklightControl { get; private set; }

        /// <summary>
        /// ValuePrimeKey
        /// </summary>
        public string ValuePrimeKey { get; private set; }

        /// <summary>
        /// ValueFnLockStatus
        /// </summary>
        public string ValueFnLockStatus { get; private set; }

        /// <summary>
        /// ValueIntermediateResponseDuration
        /// </summary>
        public string ValueIntermediateDuration { get; private set; }

        #endregion
    }
}
