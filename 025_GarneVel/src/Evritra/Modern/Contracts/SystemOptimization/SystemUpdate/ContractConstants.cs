namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>
    /// The system-update contract's name, command names and progress data types. Names the code spells out
    /// (GetCapabilities, 023, 024) are kept; the others are written from their member names.
    /// </summary>
    public sealed class ContractConstants
    {
        public static readonly ContractConstants Get = new ContractConstants();

        private ContractConstants()
        {
        }

        public string ContractName => "SystemOptimization.SystemUpdate";

        public string CommandNameGetAvailableUpdates => "Get-AvailableUpdates";
        public string CommandNameDownloadAndInstallUpdates => "Do-DownloadAndInstallUpdates";
        public string CommandNameControlUpdateProgress => "Do-ControlUpdateProgress";
        public string CommandNameSetProxy => "Set-Proxy";
        public string CommandNameSetUNCCredential => "Set-UNCCredential";
        public string CommandNameGetCriticalUpdateNumber => "Get-CriticalUpdateNumber";
        public string CommandNameGetUpdateSchedule => "Get-UpdateSchedule";
        public string CommandNameSetUpdateSchedule => "Set-UpdateSchedule";
        public string CommandNameGetUpdateParameters => "Get-UpdateParameters";
        public string CommandNameGetUpdateHistory => "Get-UpdateHistory";
        public string CommandNameGetMostRecentUpdateInfo => "Get-MostRecentUpdateInfo";
        public string CommandNameExitWindows => "Do-ExitWindows";
        public string CommandNameSetIgnoredUpdates => "Set-IgnoredUpdates";
        public string CommandNameGetIgnoredUpdates => "Get-IgnoredUpdates";
        public string CommandNameDoUnloadPlugin => "Do-UnloadPlugin";
        public string CommandNameCommonDownloadAndInstall => "Do-CommonDownloadAndInstall";
        public string CommandNameDeleteHisotryItems => "Delete-HistoryItems";
        public string CommandNameInsertHistoryItems => "Insert-HistoryItems";

        public string DataTypeSearchProgress => "SearchProgress";
        public string DataTypeDownloadProgress => "DownloadProgress";
        public string DataTypeInstallProgress => "InstallProgress";
    }
}
