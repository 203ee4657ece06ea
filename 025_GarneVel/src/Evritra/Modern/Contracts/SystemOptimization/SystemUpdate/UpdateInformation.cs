using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>
    /// Get-AvailableUpdates request: the language of the texts, how to search, and the hardware ids the results are
    /// limited to (none: all).
    /// </summary>
    [XmlRoot(ElementName = "UpdateInformationRequest", Namespace = null)]
    public sealed class UpdateInformationRequest : Serialization<UpdateInformationRequest>
    {
        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("hwids")]
        public string[] HwIds { get; set; }
    }

    /// <summary>
    /// One update found applicable (as 023 reads it).
    /// </summary>
    public sealed class UpdateInformation
    {
        [JsonProperty("packageID")] public string PackageID { get; set; }
        [JsonProperty("coreqPackageID")] public string CoreqPackageID { get; set; }
        [JsonProperty("packageName")] public string PackageName { get; set; }
        [JsonProperty("packageDesc")] public string PackageDesc { get; set; }
        [JsonProperty("packageVersion")] public string PackageVersion { get; set; }
        [JsonProperty("currentInstalledVersion")] public string CurrentInstalledVersion { get; set; }
        [JsonProperty("packageReleaseDate")] public string PackageReleaseDate { get; set; }
        [JsonProperty("packageVendor")] public string PackageVendor { get; set; }
        [JsonProperty("packageType")] public string PackageType { get; set; }
        [JsonProperty("packageSeverity")] public string PackageSeverity { get; set; }
        [JsonProperty("packageRebootType")] public string PackageRebootType { get; set; }
        [JsonProperty("packageSize")] public string PackageSize { get; set; }
        [JsonProperty("diskSpaceRequired")] public string DiskSpaceRequired { get; set; }
        [JsonProperty("packageTips")] public string PackageTips { get; set; }
        [JsonProperty("readmeUrl")] public string ReadmeUrl { get; set; }
        [JsonProperty("licenseUrl")] public string LicenseUrl { get; set; }
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("crc")] public string Crc { get; set; }
        [JsonProperty("packageDescPath")] public string PackageDescPath { get; set; }

        /// <summary>
        /// Whether an automatic run's filters take this package: its id in Include (when given) and not in Exclude,
        /// its reboot type and package type among those asked (when given). No request takes every package.
        /// </summary>
        public bool IsRequestedPackage(AutoUpdateRequest request)
        {
            bool In(string[] list, string value) => list.Any(x => string.Equals(x?.Trim(), value, StringComparison.OrdinalIgnoreCase));
            return request == null
                || ((request.Include == null || request.Include.Length == 0 || In(request.Include, PackageID))
                    && (request.Exclude == null || !In(request.Exclude, PackageID))
                    && (request.RebootType == null || request.RebootType.Length == 0 || In(request.RebootType, PackageRebootType))
                    && (request.PackageType == null || request.PackageType.Length == 0 || In(request.PackageType, PackageType)));
        }
    }

    /// <summary>
    /// The result of one package of an install: its id, when, and how it went.
    /// </summary>
    public sealed class ResultItem
    {
        [JsonProperty("packageID")] public string PackageID { get; set; }
        [JsonProperty("installDate")] public string InstallDate { get; set; }
        [JsonProperty("actionResult")] public string actionResult { get; set; }
    }

    /// <summary>
    /// Get-AvailableUpdates reply (and the base shape of the other replies): status, updates found, per-package
    /// results, the updates the user ignored.
    /// </summary>
    [XmlRoot(ElementName = "UpdateInformationResponse", Namespace = null)]
    public class UpdateInformationResponse : Serialization<UpdateInformationResponse>
    {
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("updateList")] public UpdateInformation[] UpdateInfo { get; set; }
        [JsonProperty("updateResultList")] public ResultItem[] UpdateResultItem { get; set; }
        [JsonProperty("ignoredUpdates")] public List<IgnoredUpdate> IgnoredUpdates { get; set; } = new List<IgnoredUpdate>();
        [JsonProperty("errorInfo")] public string ErrorInfo { get; set; }
    }

    /// <summary>
    /// The last check for updates as the status reply carries it.
    /// </summary>
    public sealed class CheckForUpdatesResult
    {
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("updateList")] public UpdateInformation[] UpdateInfo { get; set; }
    }
}
