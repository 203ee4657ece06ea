using System.Diagnostics.CodeAnalysis;

namespace SmartInteractAddin.PayloadTypes.EyeCareMode
{

    /// <summary>
    /// CTempContractConstants class
    /// Save constants.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class CTempContractConstants
    {
        /// <summary>
        /// _contractConstants (private static member)
        /// </summary>
        private static CTempContractConstants _contractConstants;

        /// <summary>
        /// Gets constant static instance.
        /// </summary>
        public static CTempContractConstants Get
        {
            // Lazily builds the one shared instance on first read; later reads return that same
            // object, and the private setters keep its values fixed once this getter has filled
            // them.
            get
            {
                // Not locked: two callers that both see null each build an instance with identical
                // values, so whichever assignment is kept, readers get the same strings.
                if(_contractConstants == null)
                {
                    // All names are fixed literals. RequestDispatcher reads ContractName and three
                    // of the command names below while building its map, so changing one changes
                    // what a request must send to be routed.
                    CTempContractConstants instance = new CTempContractConstants();

                    // contract name and version
                    instance.ContractName = "SystemManagement.VisionProtection";
                    // RequestDispatcher matches on ContractName only; this version string plays no
                    // part in routing there.
                    instance.ContractVersion = "2.0.0.0";
                    instance.CommandNameGetCapability = "Get-Capability";
                    // The settings and metrics command names become dictionary keys in
                    // RequestDispatcher, so they are matched exactly and case-sensitively.
                    instance.CommandNameGetSettings = "Get-CTempSettings";
                    instance.CommandNameSetSettings = "Set-CTempSettings";
                    // This is the same text as the ZeroTouch and PrivacyProtection metrics
                    // commands. That is allowed because commands are looked up within their own
                    // contract.
                    instance.CommandNameGetCapabilityMetrics = "Get-CapabilityMetrics";
                    instance.CommandNameGetSettingsOnSystemChange = "Get-CTempSettingsOnSystemChange";

                    // data type
                    instance.DataTypeCapabilityResponse = "CapabilityResponse";
                    // Each data type string equals the name of its payload class in this
                    // namespace, e.g. CTempSettingsRequest.
                    instance.DataTypeCTempRequest = "CTempSettingsRequest";
                    instance.DataTypeCTempResponse = "CTempSettingsResponse";

                    // variables
                    instance.VarEyeModeState = "EyeModeState";
                    instance.VarMyScheduleState = "MyScheduleState";
                    instance.VarInSchedule = "InSchedule";
                    instance.VarSunriseTime = "SunriseTime";
                    instance.VarSunsetTime = "SunsetTime";
                    instance.VarColorTemperature = "ColorTemperature";
                    instance.VarIsReset = "IsReset";
                    instance.VarOsVersion = "OsVersion";
                    // This is a command name even though it is set among the variables. It is read
                    // through CommandNameGetCallBack.
                    instance.CommandNameGetCallBack = "Get-CallBack";
                    // Each variable value is its property name without the Var prefix, e.g.
                    // VarNighttimeKelvin gives "NighttimeKelvin".
                    instance.VarIsScheduled = "IsScheduled";
                    instance.VarIsOneTime = "IsOneTime";
                    instance.VarStartTime = "StartTime";
                    instance.VarEndTime = "EndTime";
                    instance.VarNighttimeKelvin = "NighttimeKelvin";

                    instance.VarFeatureSupported = "FeatureSupported";
                    instance.VarErrorCode = "ErrorCode";

                    // The remaining names follow the same rule and keep their casing exactly, such
                    // as "dtEnd" and "UserActionforOneTime". Anything matching these strings must
                    // use the same casing.
                    instance.VarInitialRGB = "InitialRGB";
                    instance.VarInitialCT = "InitialCT";
                    instance.VarToastNum = "ToastNum";
                    instance.VarEnabledDay = "EnabledDay";
                    instance.VarMetricsDay = "MetricsDay";
                    instance.VarMetricsNight = "MetricsNight";
                    instance.VarDuration = "Duration";
                    instance.VarUserActionforOneTime = "UserActionforOneTime";
                    instance.VardtEnd = "dtEnd";
                    instance.VardtStart = "dtStart";
                    instance.VardtInit = "dtInit";
                    instance.VarTotalNum = "TotalNum";
                    // This is the one value kept under the reg group rather than as a Var name.
                    instance.regECMSupportHotkey = "ECMSupportHotkey";

                    // Assigned only after every property is set, so a reader that finds the field
                    // non-null gets a filled instance.
                    _contractConstants = instance;
                }

                return _contractConstants;
            }
        }
        // Contract
        /// <summary>
        /// Gets the name of the contract.
        /// </summary>
        /// <value>
        /// The name of the contract.
        /// </value>
        public string ContractName { get; private set; }

        /// <summary>
        /// Gets the contract version.
        /// </summary>
        /// <value>
        /// The contract version.
        /// </value>
        public string ContractVersion { get; private set; }

        // command
        /// <summary>
        /// Gets the get vision protection capability command.
        /// </summary>
        /// <value>
        /// The get vision protection capability command.
        /// </value>
        public string CommandNameGetCapability { get; private set; }

        /// <summary>
        /// Gets the get vision protection settings command.
        /// </summary>
        /// <value>
        /// The get vision protection settings command.
        /// </value>
        public string CommandNameGetSettings { get; private set; }

        /// <summary>
        /// Gets the set vision protection settings command.
        /// </summary>
        /// <value>
        /// The set vision protection settings command.
        /// </value>
        public string CommandNameSetSettings { get; private set; }

        /// <summary>
        /// Gets the capability metrics command.
        /// </summary>
        /// <value>
        /// The capability metrics command.
        /// </value>
        public string CommandNameGetCapabilityMetrics { get; private set; }

        /// <summary>
        /// Gets the command of get the vision protection settings on system change
        /// </summary>
        public string CommandNameGetSettingsOnSystemChange { get; private set; }

        /// <summary>
        /// Set in Get alongside the variable names.
        /// </summary>
        public string CommandNameGetCallBack { get; private set; }

        // data type
        /// <summary>
        /// Gets the vision protection capability response.
        /// </summary>
        /// <value>
        /// The vision protection capability response.
        /// </value>
        public string DataTypeCapabilityResponse { get; private set; }

        /// <summary>
        /// Gets the vision protection request.
        /// </summary>
        /// <value>
        /// The vision protection request.
        /// </value>
        public string DataTypeCTempRequest { get; private set; }

        /// <summary>
        /// Gets the vision protection response.
        /// </summary>
        /// <value>
        /// The vision protection response.
        /// </value>
        public string DataTypeCTempResponse { get; private set; }

        // variables
        /// <summary>
        /// Gets the name of the variable eye mode state.
        /// </summary>
        /// <value>
        /// The name of the variable eye mode state.
        /// </value>
        public string VarEyeModeState { get; private set; }

        /// <summary>
        /// Gets the name of the variable my schedule state.
        /// </summary>
        /// <value>
        /// The name of the variable my schedule state.
        /// </value>
        public string VarMyScheduleState { get; private set; }
        /// <summary>
        /// Gets the name of the variable in schedule.
        /// </summary>
        /// <value>
        /// The name of the variable in schedule.
        /// </value>
        public string VarInSchedule { get; private set; }

        /// <summary>
        /// Gets the name of the variable sunset time.
        /// </summary>
        /// <value>
        /// The name of the variable sunset time.
        /// </value>
        public string VarSunsetTime { get; private set; }
        /// <summary>
        /// Gets the name of the variable sunrise time.
        /// </summary>
        /// <value>
        /// The name of the variable sunrise time.
        /// </value>
        public string VarSunriseTime { get; private set; }
        /// <summary>
        /// Gets the name of the variable color temperature.
        /// </summary>
        /// <value>
        /// The name of the variable color temperature.
        /// </value>
        public string VarColorTemperature { get; private set; }
        /// <summary>
        /// Gets the name of the variable is reset.
        /// </summary>
        /// <value>
        /// The name of the variable is reset.
        /// </value>
        public string VarIsReset { get; private set; }
        /// <summary>
        /// Gets the name of the variable os version.
        /// </summary>
        /// <value>
        /// The name of the variable os version.
        /// </value>
        public string VarOsVersion { get; private set; }
        /// <summary>
        /// Gets the name of the variable is scheduled.
        /// </summary>
        /// <value>
        /// The name of the variable is scheduled.
        /// </value>
        public string VarIsScheduled { get; private set; }
        /// <summary>
        /// Gets the name of the variable is one time.
        /// </summary>
        /// <value>
        /// The name of the variable is one time.
        /// </value>
        public string VarIsOneTime { get; private set; }
        /// <summary>
        /// Gets the name of the variable start time.
        /// </summary>
        /// <value>
        /// The name of the variable start time.
        /// </value>
        public string VarStartTime { get; private set; }
        /// <summary>
        /// Gets the name of the variable end time.
        /// </summary>
        /// <value>
        /// The name of the variable end time.
        /// </value>
        public string VarEndTime { get; private set; }
        /// <summary>
        /// Gets the name of the variable nighttime kelvin.
        /// </summary>
        /// <value>
        /// The name of the variable nighttime kelvin.
        /// </value>
        public string VarNighttimeKelvin { get; private set; }

        /// <summary>
        /// Gets the name of the variable feature supported.
        /// </summary>
        /// <value>
        /// The name of the variable feature supported.
        /// </value>
        public string VarFeatureSupported { get; private set; }
        /// <summary>
        /// Gets the name of the variable enabled day.
        /// </summary>
        /// <value>
        /// The name of the variable enabled day.
        /// </value>
        public string VarEnabledDay { get; private set; }
        /// <summary>
        /// Gets the name of the variable metrics day.
        /// </summary>
        /// <value>
        /// The name of the variable metrics day.
        /// </value>
        public string VarMetricsDay { get; private set; }
        /// <summary>
        /// Gets the name of the variable metrics night.
        /// </summary>
        /// <value>
        /// The name of the variable metrics night.
        /// </value>
        public string VarMetricsNight { get; private set; }
        /// <summary>
        /// Gets the name of the variable error code.
        /// </summary>
        /// <value>
        /// The name of the variable error code.
        /// </value>
        public string VarErrorCode { get; private set; }
        /// <summary>
        /// Gets the name of the variable initial RGB.
        /// </summary>
        /// <value>
        /// The name of the variable initial RGB.
        /// </value>
        public string VarInitialRGB { get; private set; }
     
        /// <summary>
        /// Gets the name of the variable initial CT.
        /// </summary>
        /// <value>
        /// The name of the variable initial CT.
        /// </value>
        public string VarInitialCT { get; private set; }
       
        /// <summary>
        /// Gets the variable of pop up num
        /// </summary>
        public string VarToastNum { get; private set; }
        /// <summary>
        /// Gets the name of the variable duration.
        /// </summary>
        /// <value>
        /// The name of the variable duration.
        /// </value>
        public string VarDuration { get; private set; }
        /// <summary>
        /// Gets the name of the variable user action for one time.
        /// </summary>
        /// <value>
        /// The name of the variable user action for one time.
        /// </value>
        public string VarUserActionforOneTime { get; private set; }
        /// <summary>
        /// Gets the name of the variable dt end.
        /// </summary>
        /// <value>
        /// The name of the variable dt end.
        /// </value>
        public string VardtEnd { get; private set; }
        /// <summary>
        /// Gets the name of the variable dt start.
        /// </summary>
        /// <value>
        /// The name of the variable dt start.
        /// </value>
        public string VardtStart { get; private set; }
        /// <summary>
        /// Gets the name of the variable dt initialize.
        /// </summary>
        /// <value>
        /// The name of the variable dt initialize.
        /// </value>
        public string VardtInit { get; private set; }
        /// <summary>
        /// Gets the name of the variable total number.
        /// </summary>
        /// <value>
        /// The name of the variable total number.
        /// </value>
        public string VarTotalNum { get; private set; }

        // reg
        /// <summary>
        /// Gets the name of the reg eye care mode support hotkey.
        /// </summary>
        /// <value>
        /// The name of the reg eye care mode support hotkey.
        /// </value>
        public string regECMSupportHotkey { get; private set; }
    }
}
