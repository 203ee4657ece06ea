/*
 * Holds the JSON data shapes for the system-update RPC payloads. Each type maps Newtonsoft
 * property names onto C# properties and gets JSON round-tripping from its Serialization<T> base.
 * UpdateInformationResponse carries a status string and a list of UpdatePackageInfo.
 * SystemUpdateApi treats status "0" as success and reads PackageID, Category, PackageDesc,
 * PackageSize and PackageReleaseDate from the entries. The other types pair a list with
 * per-package entries in the same way, for example DownloadAndInstallRequest holds
 * PackageActionRequest items and DownloadAndInstallResponse holds PackageActionResult items.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CalmeZo.SystemUpdate
{
    /// <summary>
    /// One entry in updateList. Every field, including sizes and dates, is a string, so values
    /// arrive as the service formats them, and TryEnrichDriverUpdateIssue copies them through
    /// without parsing.
    /// </summary>
    public class UpdatePackageInfo : Serialization<UpdatePackageInfo>
    {
        [JsonProperty("packageID")]
        public string PackageID { get; set; }

        [JsonProperty("coreqPackageID")]
        public string CoRequiredPackageID { get; set; }

        [JsonProperty("packageName")]
        public string PackageName { get; set; }

        [JsonProperty("packageDesc")]
        public string PackageDesc { get; set; }

        [JsonProperty("packageVersion")]
        public string PackageVersion { get; set; }

        [JsonProperty("currentInstalledVersion")]
        public string CurrentInstalledVersion { get; set; }

        [JsonProperty("packageReleaseDate")]
        public string PackageReleaseDate { get; set; }

        [JsonProperty("packageVendor")]
        public string PackageVendor { get; set; }

        [JsonProperty("packageType")]
        public string PackageType { get; set; }

        [JsonProperty("packageSeverity")]
        public string PackageSeverity { get; set; }

        [JsonProperty("packageRebootType")]
        public string PackageRebootType { get; set; }

        [JsonProperty("packageSize")]
        public string PackageSize { get; set; }

        [JsonProperty("diskSpaceRequired")]
        public string DiskSpaceRequired { get; set; }

        [JsonProperty("packageTips")]
        public string PackageTips { get; set; }

        [JsonProperty("readmeUrl")]
        public string ReadmeUrl { get; set; }

        [JsonProperty("licenseUrl")]
        public string LicenseUrl { get; set; }

        /// <summary>
        /// Free text that GetDeviceTypeFromCategory searches case-insensitively for audio, camera,
        /// mouse, keyboard or pen, so its wording decides whether an issue can be enriched.
        /// </summary>
        [JsonProperty("category")]
        public string Category { get; set; }
    }

    public class UpdateInformationResponse : Serialization<UpdateInformationResponse>
    {
        /// <summary>
        /// Compared with "0" to mean success. Any other value, including null, makes the response
        /// count as having no updates.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("updateList")]
        public List<UpdatePackageInfo> UpdateList { get; set; }
    }

    public class SearchProgressResponse : Serialization<SearchProgressResponse>
    {
        [JsonProperty("currentStep")]
        public string CurrentStep { get; set; }
    }

    public class PackageActionRequest : Serialization<PackageActionRequest>
    {
        [JsonProperty("packageID")]
        public string PackageID { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("severity")]
        public string Severity { get; set; }
    }

    public class DownloadAndInstallRequest : Serialization<DownloadAndInstallRequest>
    {
        [JsonProperty("updateList")]
        public List<PackageActionRequest> UpdateList { get; set; }

        [JsonProperty("appName")]
        public string AppName { get; set; }
    }

    public class PackageActionResult : Serialization<PackageActionResult>
    {
        [JsonProperty("packageID")]
        public string PackageID { get; set; }

        [JsonProperty("actionResult")]
        public string ActionResult { get; set; }
    }

    public class DownloadAndInstallResponse : Serialization<DownloadAndInstallResponse>
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// The only boolean among these types, so a key missing from the JSON deserializes as
        /// false.
        /// </summary>
        [JsonProperty("rebootNeeded")]
        public bool RebootNeeded { get; set; }

        [JsonProperty("updateResultList")]
        public List<PackageActionResult> UpdateResultList { get; set; }
    }

    public class DownloadProgressResponse : Serialization<DownloadProgressResponse>
    {
        [JsonProperty("downloadSize")]
        public string DownloadSize { get; set; }

        [JsonProperty("totalSize")]
        public string TotalSize { get; set; }
    }

    public class InstallProgressResponse : Serialization<InstallProgressResponse>
    {
        [JsonProperty("packageID")]
        public string PackageID { get; set; }

        [JsonProperty("downloadNumber")]
        public string DownloadNumber { get; set; }

        [JsonProperty("totalNumber")]
        public string TotalNumber { get; set; }
    }
}
