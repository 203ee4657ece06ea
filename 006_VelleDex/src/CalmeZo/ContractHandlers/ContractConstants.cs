/*
 * Holds fixed JSON payload shapes and a lazily built singleton of contract names, command names
 * and registry locations for the user-side machine fix contract. Callers such as the request
 * dispatcher read the registry key and value name from UserContractConstants.Get to decide whether
 * the feature is enabled. All properties have private setters, so their values come only from the
 * object initializer or the property initializers and do not change afterwards.
 */
using System.Collections.Generic;

namespace CalmeZo.ContractHandlers
{
    /// <summary>
    /// Capability reply serialized with lower-case JSON keys: Status carries an integer code and
    /// SupportedFeatures lists feature names as strings.
    /// </summary>
    public class MFCapabilities : Evritra.VantageService.Utilities.SerializeUtil.Serialization<MFCapabilities>
    {
        [Newtonsoft.Json.JsonProperty("status")] public int Status;
        [Newtonsoft.Json.JsonProperty("supportedfeatures")] public List<string> SupportedFeatures;
    }

    /// <summary>
    /// Request body whose single field maps to the JSON key duration_days, a count of days.
    /// </summary>
    public class GetIssueDBRequest : Evritra.VantageService.Utilities.SerializeUtil.Serialization<GetIssueDBRequest>
    {
        [Newtonsoft.Json.JsonProperty("duration_days")] public int duration_days;
    }
    public sealed class UserContractConstants
    {
        /// <summary>
        /// Backing instance created on the first read of Get and returned on every later read.
        /// </summary>
        private static UserContractConstants contractConstants;

        public static UserContractConstants Get
        {
            get
            {
                if (contractConstants == null)
                {
                    contractConstants = new UserContractConstants()
                    {
                        ContractName = "Vantage.MachineFixUser",
                        ContractVersion = "1.0.0.0",
                        CommandNameGetCapability = "Get-Capability",
                        CommandNameIssueNotification = "Issue-Notification",
                        CommandNameGetHistoryIssues = "Get-HistoryIssues",
                        CommandNameSetMachineFixFeature = "Set-MachineFixFeature",
                        CommandNameGetRepairAverageTime = "Get-RepairAverageTime",
                        CommandNameGetMachineFixFeature = "Get-MachineFixFeature",
                        CommandNameSetAppNoticePolicy = "Set-AppNoticePolicy",
                        CommandNameGetAppNoticePolicy = "Get-AppNoticePolicy",
                        MFSettingRegPath = @"HKEY_CURRENT_USER\Software\Evritra\VantageService\AddinData\CalmeZo\Settings",
                    };
                }
                return contractConstants;
            }
        }

        public string ContractName { get;  private set; }
        public string ContractVersion { get;  private set; }

        public string CommandNameGetCapability { get;  private set; }
        public string CommandNameIssueNotification { get; private set; }
        public string CommandNameGetRepairAverageTime { get; private set; }
        public string CommandNameGetHistoryIssues { get;  private set; }
        public string CommandNameSetMachineFixFeature { get;  private set; }
        public string CommandNameGetMachineFixFeature { get; private set; }
        public string CommandNameSetAppNoticePolicy { get; private set; }
        public string CommandNameGetAppNoticePolicy { get; private set; }



        public string MFSettingRegPath { get;  private set; }
        public string MFScanRegPath { get;  private set; }
        /// <summary>
        /// Same location as MFSettingRegPath but without the hive prefix, in the form a subkey
        /// lookup expects; the dispatcher passes it with MFEnableSettingName to read the on/off
        /// value.
        /// </summary>
        public string MFSettingRegKey { get; private set; } = @"Software\Evritra\VantageService\AddinData\CalmeZo\Settings";
        /// <summary>
        /// The dispatcher parses this value as an integer, and 0, a missing value or an unparseable
        /// value all leave the feature treated as disabled.
        /// </summary>
        public string MFEnableSettingName { get; private set; } = "MachineFixFeatureEnabled";
        public string MFLastResumeScanTimeName { get; private set; } = "LastResumeScanTime";
    }

}
