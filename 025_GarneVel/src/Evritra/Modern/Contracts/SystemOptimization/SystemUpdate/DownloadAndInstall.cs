using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Tvsu.Engine;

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

    /// <summary>
    /// Do-DownloadAndInstallUpdates request (as 023 sends it): the packages with their actions, the asking app, who
    /// installs (the user, asked in a dialog, or an administrator), whether the user picked the packages one by one,
    /// whether a contract forces them, the trigger. Also read from the request XML the addin builds itself.
    /// </summary>
    public sealed class DownloadAndInstallRequest : Serialization<DownloadAndInstallRequest>
    {
        public enum InstallModes
        {
            User,
            Admin,
        }

        private string[] _ids;
        private string _clientId;
        private VantageSystemInProcessCommand? _systemInProcessCmd;

        public DownloadAndInstallRequest()
        {
        }

        /// <summary>From &lt;DownloadAndInstallRequest&gt; with &lt;IdsToUpdate&gt;&lt;Col&gt;ids&lt;/Col&gt;... (joined ids split),
        /// &lt;InstallMode&gt; and &lt;SelectForContractForce&gt;.</summary>
        public DownloadAndInstallRequest(XmlNode request)
        {
            _ids = request.SelectNodes("IdsToUpdate/Col").Cast<XmlNode>()
                .SelectMany(n => n.InnerText.Split(new[] { "%3B", ";" }, StringSplitOptions.RemoveEmptyEntries)).Select(id => id.Trim())
                .Where(id => id.Length > 0).Distinct().ToArray();
            InstallMode = Enum.TryParse(request.SelectSingleNode("InstallMode")?.InnerText.Trim(), true, out InstallModes mode) ? mode : InstallModes.User;
            SelectForContractForce = bool.TryParse(request.SelectSingleNode("SelectForContractForce")?.InnerText.Trim(), out var force) && force;
        }

        [JsonProperty("updateList")] public Item[] UpdateItem { get; set; }
        [JsonProperty("appName")] public string AppName { get; set; }
        [JsonProperty("installMode")] public InstallModes? InstallMode { get; set; } = InstallModes.User;
        [JsonProperty("selectIndividually")] public bool? SelectIndividually { get; set; } = false;
        [JsonProperty("selectForContractForce")] public bool? SelectForContractForce { get; set; } = false;
        [JsonProperty("triggerType")] public int? Trigger { get; set; }

        /// <summary>The trigger handed to the engine run (-e), when the caller named one.</summary>
        [JsonIgnore] public RequestValue<int?> TriggerType => new RequestValue<int?>(Trigger);

        /// <summary>The ids of the packages asked for (the update list's, or the XML's).</summary>
        [JsonIgnore] public UpdateIdList UpdateId => new UpdateIdList(Ids);

        [JsonIgnore] public IdsToUpdateSet? IdsToUpdate => Ids.Length == 0 ? (IdsToUpdateSet?)null : new IdsToUpdateSet(Ids);

        /// <summary>The packages to install and those only to download, and who installs; none when nothing is asked.</summary>
        [JsonIgnore]
        public UpdateSelection? Updates
        {
            get
            {
                if (UpdateItem == null || UpdateItem.Length == 0)
                {
                    return null;
                }

                string[] With(params string[] actions) => UpdateItem.Where(i => actions.Contains(i.action, StringComparer.OrdinalIgnoreCase)).Select(i => i.PackageID).ToArray();
                var install = With("DownloadAndInstall", "InstallOnly");
                var download = With("DownloadOnly");
                return new UpdateSelection(install.Length == 0 ? null : install, download.Length == 0 ? null : download, InstallMode ?? InstallModes.User);
            }
        }

        /// <summary>The calling client: set once (FirstTime) or replaced (Always).</summary>
        [JsonIgnore]
        public (string, ClientIdUpdateCondition) ClientId
        {
            get => (_clientId, ClientIdUpdateCondition.FirstTime);
            set => _clientId = value.Item2 == ClientIdUpdateCondition.Always || _clientId == null ? value.Item1 : _clientId;
        }

        /// <summary>The in-process command of the engine run (prefetch, BIOS update, install).</summary>
        [JsonIgnore]
        public (VantageSystemInProcessCommand?, ClientIdUpdateCondition) SystemInProcessCmd
        {
            get => (_systemInProcessCmd, ClientIdUpdateCondition.FirstTime);
            set => _systemInProcessCmd = value.Item2 == ClientIdUpdateCondition.Always || _systemInProcessCmd == null ? value.Item1 : _systemInProcessCmd;
        }

        private string[] Ids => _ids ?? UpdateItem?.Select(i => i.PackageID).Where(id => !string.IsNullOrEmpty(id)).ToArray() ?? new string[0];

        /// <summary>Install and download-only package ids and the install mode.</summary>
        public struct UpdateSelection
        {
            public UpdateSelection(string[] install, string[] download, InstallModes installMode)
            {
                Install = install;
                Download = download;
                InstallMode = installMode;
            }

            public string[] Install { get; }
            public string[] Download { get; }
            public InstallModes InstallMode { get; }
        }

        public struct IdsToUpdateSet
        {
            public IdsToUpdateSet(IEnumerable<string> updateIds)
            {
                UpdateIds = updateIds;
            }

            public IEnumerable<string> UpdateIds { get; }
        }
    }

    /// <summary>A request value as the engine reads it.</summary>
    public sealed class RequestValue<T>
    {
        public RequestValue(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    /// <summary>Requested package ids; as one value they are joined with an encoded ';' (%3B), as the engine's
    /// command line takes them.</summary>
    public sealed class UpdateIdList
    {
        public UpdateIdList(string[] ids)
        {
            Value = ids;
        }

        public string[] Value { get; }

        public string GetValueOrDefault(string defaultValue) => Value.Length == 0 ? defaultValue : string.Join("%3B", Value);

        public override string ToString() => GetValueOrDefault(string.Empty);
    }

    /// <summary>Do-DownloadAndInstallUpdates reply: status, whether a restart is needed (and for which packages),
    /// each package's result, and how the engine run ended (status and error).</summary>
    public sealed class DownloadAndInstallResponse : Serialization<DownloadAndInstallResponse>
    {
        public DownloadAndInstallResponse()
        {
        }

        public DownloadAndInstallResponse(string status)
        {
            Status = status;
        }

        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("rebootNeeded")] public bool RebootNeeded { get; set; }
        [JsonProperty("updateResultList")] public ResultItem[] UpdateResultItem { get; set; }
        [JsonProperty("updateList")] public UpdateInformation[] UpdateInfo { get; set; }
        [JsonProperty("result")] public DetailedResult Result { get; set; }

        /// <summary>Whether a forced-reboot package is among those installed, and the reboot packages' ids.</summary>
        [JsonIgnore]
        public (bool, HashSet<string>) RebootRequired
        {
            get => (RebootNeeded, new HashSet<string>(RebootUpdateIds ?? new string[0]));
            set
            {
                RebootNeeded = value.Item1;
                RebootUpdateIds = value.Item2?.ToArray();
            }
        }

        [JsonProperty("rebootUpdateIds")] public string[] RebootUpdateIds { get; set; }

        /// <summary>An intermediate reply goes to the caller as a stage reply carrying this payload.</summary>
        public static implicit operator Response(DownloadAndInstallResponse response) =>
            new Response { Type = ResponseType.Stage, ErrorCode = 0, ErrorDesc = response.Status, Payload = response.ToJson() };

        public sealed class DetailedResult
        {
            [JsonProperty("engineResult")] public EngineResult EngineResult { get; set; }
        }
    }

    /// <summary>How an engine run ended: "Success" or "Failure", with the error.</summary>
    public sealed class EngineResult
    {
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("error")] public Error Error { get; set; }
    }

    public sealed class Error
    {
        [JsonProperty("errorCode")] public int ErrorCode { get; set; }
        [JsonProperty("errorMessage")] public string ErrorMessage { get; set; }
    }
}
