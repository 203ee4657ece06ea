/*
 * Holds the string names for one messaging contract: its name and version, the command names that
 * requests are matched against, setting value names and payload data type names. Reading Get the
 * first time creates a single shared instance and fills it with literal strings. Every later read
 * returns that same object. The private setters stop callers from changing the values after that.
 * RequestDispatcher reads the contract and command names from this instance when it builds its
 * handler map, so these strings decide which requests are accepted.
 */
namespace NordeVo.PayloadTypes
{
    public class OLEDContractConstants 
    {
        public string ContractName { get; private set; }
        public string ContractVersion { get; private set; }

        public string CommandNameGetBrightness { get; private set; }
        public string CommandNameSetBrightness { get; private set; }

        public string CommandNameGetBackGroundOverlayWindow { get; private set; }
        public string CommandNameSetBackGroundOverlayWindow { get; private set; }

        public string CommandNameGetTaskbarOverlayWindow { get; private set; }
        public string CommandNameSetTaskbarOverlayWindow { get; private set; }

        public string CommandNameGetMoveTaskbar { get; private set; }
        public string CommandNameSetMoveTaskbar { get; private set; }

        public string CommandNameGetCapability { get; private set; }
        public string CommandNameGetDisplaySettings { get; private set; }
        public string CommandNameGetDisplaySettingsOnSystemChange { get; private set; }
        public string CommandNameSetDisplaySettings { get; private set; }
        public string CommandNameResetDisplaySettings { get; private set; }

        public string CommandNameGetAll { get; private set; }
        public string CommandNameSetAll { get; private set; }

        public string DataTypeOLEDRequest { get; private set; }
        public string DataTypeOLEDResponse { get; private set; }
        public string DataTypeCapabilityResponse { get; private set; }
        public string DataTypeCommonResponse { get; private set; }

        public string ValBrightness { get; private set; }
        public string ValBackGroundOverlayWindow { get; private set; }
        public string ValTaskbarOverlayWindow { get; private set; }
        public string ValMoveTaskbar { get; private set; }

        /// <summary>
        /// Backing field for Get. It is null until the first read and then holds the one instance
        /// for the rest of the process.
        /// </summary>
        private static OLEDContractConstants _contractConstants= null;
        public static OLEDContractConstants Get
        {
            get
            {
                // The strings are assigned before the instance is returned, so the first caller
                // gets a filled object, not a blank one.
                if (_contractConstants == null)
                {
                    _contractConstants = new OLEDContractConstants();
                    _contractConstants.ContractName = "SystemManagement.Spectrum";
                    _contractConstants.ContractVersion = "1.0.0.0";

                    // RequestDispatcher uses these command names as dictionary keys and compares
                    // them with Equals. Matching is exact and case-sensitive, so changing a
                    // spelling here changes which incoming command strings are routed.
                    _contractConstants.CommandNameGetCapability = "Get-Capability";
                    _contractConstants.CommandNameGetDisplaySettings = "Get-DisplaySettings";
                    _contractConstants.CommandNameGetDisplaySettingsOnSystemChange = "Get-DisplaySettingsOnSystemChange";
                    _contractConstants.CommandNameSetDisplaySettings = "Set-DisplaySettings";
                    _contractConstants.CommandNameResetDisplaySettings = "Reset-DisplaySettings";

                    // Setting value names and payload data type names are assigned once here, like
                    // the command names, and read through the same shared instance.
                    _contractConstants.ValBrightness = "Brightness";
                    _contractConstants.ValBackGroundOverlayWindow = "BackGroundOverlayWindow";
                    _contractConstants.ValTaskbarOverlayWindow = "TaskbarOverlayWindow";
                    _contractConstants.ValMoveTaskbar = "MoveTaskbar";
                    _contractConstants.DataTypeCommonResponse = "CommonResponse";
                    _contractConstants.DataTypeOLEDRequest = "OLEDSettingsRequest";
                    _contractConstants.DataTypeOLEDResponse = "OLEDSettingsResponse";
                    _contractConstants.DataTypeCapabilityResponse = "CapabilityResponse";
                }
                return _contractConstants;
            }
        }
    }
}
