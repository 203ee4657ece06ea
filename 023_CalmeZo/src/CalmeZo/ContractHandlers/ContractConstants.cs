/*
 * Defines the JSON payload shapes for a user-side contract and a lazily built table of that
 * contract's name, version, command strings and registry locations. GetIssueDBRequest and
 * MFCapabilities map their fields to JSON keys and get serialization from the shared Serialization
 * base. On its first read, UserContractConstants.Get builds one instance, fills every command
 * string and the full registry path, and caches it in a static field. Later reads return the
 * cached object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CalmeZo.ContractHandlers
{
    public class GetIssueDBRequest : Evritra.VantageService.Utilities.SerializeUtil.Serialization<GetIssueDBRequest>
    {
        /// <summary>
        /// Maps the field to the snake_case key duration_days, so the JSON name and the field name
        /// are spelled the same.
        /// </summary>
        [JsonProperty("duration_days")]
        public int duration_days;
    }

    public class MFCapabilities : Evritra.VantageService.Utilities.SerializeUtil.Serialization<MFCapabilities>
    {
        /// <summary>
        /// Read from the lowercase key status; the integer is carried as-is, with no mapping to
        /// named states here.
        /// </summary>
        [JsonProperty("status")]
        public int Status;

        /// <summary>
        /// When the key supportedfeatures is absent from the JSON, Newtonsoft leaves this list null
        /// rather than empty, so readers must check for null.
        /// </summary>
        [JsonProperty("supportedfeatures")]
        public List<string> SupportedFeatures;
    }

    /// <summary>
    /// Every property has a private setter, so its values can only be assigned inside this class;
    /// in practice that happens in Get or through the initializers below.
    /// </summary>
    public sealed class UserContractConstants
    {
        public string ContractName { get; private set; }

        public string ContractVersion { get; private set; }

        public string CommandNameGetCapability { get; private set; }

        public string CommandNameIssueNotification { get; private set; }

        public string CommandNameGetRepairAverageTime { get; private set; }

        public string CommandNameGetHistoryIssues { get; private set; }

        public string CommandNameSetMachineFixFeature { get; private set; }

        public string CommandNameGetMachineFixFeature { get; private set; }

        public string CommandNameSetAppNoticePolicy { get; private set; }

        public string CommandNameGetAppNoticePolicy { get; private set; }
        public string CommandNameGetFeatureStatus { get; private set; }

        /// <summary>
        /// Carries the HKEY_CURRENT_USER hive prefix because Registry.GetValue and
        /// Registry.SetValue take a full key name that starts with the hive.
        /// </summary>
        public string MFSettingRegPath { get; private set; }

        public string MFScanRegPath { get; private set; }

        /// <summary>
        /// The same settings path without the hive prefix, which is the form that
        /// Registry.CurrentUser.CreateSubKey and OpenSubKey expect.
        /// </summary>
        public string MFSettingRegKey { get; private set; } = "Software\\Evritra\\VantageService\\AddinData\\CalmeZo\\Settings";

        /// <summary>
        /// Name of the DWORD value under the settings key. Callers treat 1 as enabled and 0 as
        /// disabled.
        /// </summary>
        public string MFEnableSettingName { get; private set; } = "MachineFixFeatureEnabled";

        public string MFLastResumeScanTimeName { get; private set; } = "LastResumeScanTime";

        /// <summary>
        /// Cache for the single instance. It stays null until the first read of Get.
        /// </summary>
        private static UserContractConstants contractConstants = null;

        //Made acc to singleton pattern
        public static UserContractConstants Get
        {
            get
            {
                // Reads the static field once into a local, so the null check and the returned
                // value come from the same read.
                var constants = contractConstants;
                if (constants == null)
                {
                    constants = new UserContractConstants();
                    constants.ContractName = "Vantage.MachineFixUser";
                    constants.ContractVersion = "1.0.0.0";
                    constants.CommandNameGetCapability = "Get-Capability";
                    constants.CommandNameIssueNotification = "Issue-Notification";
                    constants.CommandNameGetHistoryIssues = "Get-HistoryIssues";
                    constants.CommandNameSetMachineFixFeature = "Set-MachineFixFeature";
                    constants.CommandNameGetRepairAverageTime = "Get-RepairAverageTime";
                    constants.CommandNameGetMachineFixFeature = "Get-MachineFixFeature";
                    constants.CommandNameSetAppNoticePolicy = "Set-AppNoticePolicy";
                    constants.CommandNameGetAppNoticePolicy = "Get-AppNoticePolicy";
                    constants.CommandNameGetFeatureStatus = "Get-FeatureStatus";
                    constants.MFSettingRegPath = @"HKEY_CURRENT_USER\Software\Evritra\VantageService\AddinData\CalmeZo\Settings";
                    // The instance is published to the static field only after every property has
                    // been filled in, so later readers get a complete object.
                    contractConstants = constants;
                }
                return constants;
            }
        }
    }

}
