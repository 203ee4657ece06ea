using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>One package of a Do-DownloadAndInstallUpdates request and what to do with it (the action names of
    /// the addin's download-install actions).</summary>
    public sealed class Item
    {
        [JsonProperty("packageID")] public string PackageID { get; set; }
        [JsonProperty("action")] public string action { get; set; }
        [JsonProperty("severity")] public string Severity { get; set; }
    }

    /// <summary>Do-DownloadAndInstallUpdates request (as 023 sends it).</summary>
    public sealed class DownloadAndInstallRequest : Serialization<DownloadAndInstallRequest>
    {
        [JsonProperty("updateList")] public Item[] UpdateItem { get; set; }
        [JsonProperty("appName")] public string AppName { get; set; }
    }

    /// <summary>Do-DownloadAndInstallUpdates reply: status, whether a restart is needed, each package's result.</summary>
    public sealed class DownloadAndInstallResponse : Serialization<DownloadAndInstallResponse>
    {
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("rebootNeeded")] public bool RebootNeeded { get; set; }
        [JsonProperty("updateResultList")] public ResultItem[] UpdateResultItem { get; set; }
        [JsonProperty("updateList")] public UpdateInformation[] UpdateInfo { get; set; }
    }
}
