using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>Progress reply of a search.</summary>
    public sealed class SearchProgressResponse : Serialization<SearchProgressResponse>
    {
        [JsonProperty("currentStep")] public string CurrentStep { get; set; }
    }

    /// <summary>Progress reply of a download.</summary>
    public sealed class DownloadProgressResponse : Serialization<DownloadProgressResponse>
    {
        [JsonProperty("downloadSize")] public string DownloadSize { get; set; }
        [JsonProperty("totalSize")] public string TotalSize { get; set; }
        [JsonProperty("totalNumber")] public string TotalNumber { get; set; }
        [JsonProperty("updateTaskList")] public PackageItem[] UpdateTaskList { get; set; }
    }

    /// <summary>Progress reply of an install.</summary>
    public sealed class InstallProgressResponse : Serialization<InstallProgressResponse>
    {
        [JsonProperty("packageID")] public string PackageID { get; set; }
        [JsonProperty("downloadNumber")] public string DownloadNumber { get; set; }
        [JsonProperty("totalNumber")] public string TotalNumber { get; set; }
        [JsonProperty("updateTaskList")] public PackageItem[] UpdateTaskList { get; set; }
    }

    /// <summary>The search part of the status reply.</summary>
    public sealed class SearchProgress
    {
        [JsonProperty("currentStep")] public string CurrentStep { get; set; }
        [JsonProperty("progressinPercentage")] public string ProgressinPercentage { get; set; }
    }

    /// <summary>The download part of the status reply.</summary>
    public sealed class DownloadProgress
    {
        [JsonProperty("downloadedSize")] public string DownloadedSize { get; set; }
        [JsonProperty("totalSize")] public string TotalSize { get; set; }
        [JsonProperty("pendingDownloadPackagesNumber")] public string PendingDownloadPackagesNumber { get; set; }
        [JsonProperty("progressinPercentage")] public string ProgressinPercentage { get; set; }
    }

    /// <summary>The install part of the status reply.</summary>
    public sealed class InstallProgress
    {
        [JsonProperty("currentlyInstallPackageID")] public string CurrentlyInstallPackageID { get; set; }
        [JsonProperty("installedpackagesNumber")] public string InstalledpackagesNumber { get; set; }
        [JsonProperty("pendingInstallPackagesNumber")] public string PendingInstallPackagesNumber { get; set; }
        [JsonProperty("progressinPercentage")] public string ProgressinPercentage { get; set; }
    }

    /// <summary>One package of the current update task.</summary>
    public sealed class PackageItem
    {
        [JsonProperty("packageItemIndex")] public string PackageItemIndex { get; set; }
        [JsonProperty("packageID")] public string PackageID { get; set; }
        [JsonProperty("packageState")] public string PackageState { get; set; }
        [JsonProperty("packageName")] public string PackageName { get; set; }
        [JsonProperty("packageDisplayName")] public string PackageDisplayName { get; set; }
        [JsonProperty("packageVersion")] public string PackageVersion { get; set; }
        [JsonProperty("diskSpaceRequired")] public string DiskSpaceRequired { get; set; }
        [JsonProperty("packageVendor")] public string PackageVendor { get; set; }
        [JsonProperty("installDate")] public string InstallDate { get; set; }
        [JsonProperty("readmeUrl")] public string ReadmeUrl { get; set; }
        [JsonProperty("packageType")] public string PackageType { get; set; }
        [JsonProperty("packageSeverity")] public string PackageSeverity { get; set; }
        [JsonProperty("packageRebootType")] public string PackageRebootType { get; set; }
        [JsonProperty("packageReleaseDate")] public string PackageReleaseDate { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("packageSize")] public string PackageSize { get; set; }
    }
}

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>The detection part of the status reply (after a restart).</summary>
    public sealed class DetectInstallProgress
    {
        [JsonProperty("progressinPercentage")] public string ProgressinPercentage { get; set; }
    }

    /// <summary>
    /// Get-Status reply: the task stage and status code, the progress of each part, the task's packages, whether a
    /// restart is needed, the last check for updates and what started the task.
    /// </summary>
    public sealed class SystemUpdateStatusResponse : Serialization<SystemUpdateStatusResponse>
    {
        [JsonProperty("status")] public string status { get; set; }
        [JsonProperty("statusCode")] public string StatusCode { get; set; }
        [JsonProperty("pluginVersion")] public string pluginVersion { get; set; }
        [JsonProperty("searchProgress")] public SearchProgress searchprogress { get; set; }
        [JsonProperty("downloadProgress")] public DownloadProgress downloadprogress { get; set; }
        [JsonProperty("installProgress")] public InstallProgress installprogress { get; set; }
        [JsonProperty("detectInstallProgress")] public DetectInstallProgress detectInstallProgress { get; set; }
        [JsonProperty("itemList")] public PackageItem[] itemlist { get; set; }
        [JsonProperty("rebootNeeded")] public bool RebootNeeded { get; set; }
        [JsonProperty("checkForUpdatesResult")] public CheckForUpdatesResult checkforupdatesresult { get; set; }
        [JsonProperty("trigger"), JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))] public Tvsu.Util.MetricEventFactory.Constants.Trigger trigger { get; set; }
    }

    /// <summary>The answer of a download-and-install control (cancel) to the caller.</summary>
    public sealed class ControlProgressResponse : Serialization<ControlProgressResponse>
    {
        [JsonProperty("status")] public string Status { get; set; }
    }
}
