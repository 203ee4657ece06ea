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
