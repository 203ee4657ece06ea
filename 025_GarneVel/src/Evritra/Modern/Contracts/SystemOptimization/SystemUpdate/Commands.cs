using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>Set-Proxy request (the engine reaches the server directly; the command is accepted).</summary>
    public sealed class SetProxyRequest : Serialization<SetProxyRequest>
    {
        [JsonProperty("proxyServer")] public string ProxyServer { get; set; }
    }

    /// <summary>Set-Proxy reply.</summary>
    public sealed class SetProxyResponse : Serialization<SetProxyResponse>
    {
        [JsonProperty("status")] public string Status { get; set; }
    }

    /// <summary>Set-UNCCredential request (credentials of a UNC repository).</summary>
    public sealed class SetUNCCredentialRequest : Serialization<SetUNCCredentialRequest>
    {
        [JsonProperty("userName")] public string UserName { get; set; }
        [JsonProperty("password")] public string Password { get; set; }
    }

    /// <summary>Set-UNCCredential reply.</summary>
    public sealed class SetUNCCredentialResponse : Serialization<SetUNCCredentialResponse>
    {
        [JsonProperty("status")] public string Status { get; set; }
    }

    /// <summary>Do-ExitWindows request: "restart" or "shutdown".</summary>
    public sealed class ExitWindowsRequest : Serialization<ExitWindowsRequest>
    {
        [JsonProperty("method")] public string Method { get; set; }
    }

    /// <summary>Do-ExitWindows reply.</summary>
    public sealed class ExitWindowsResponse : Serialization<ExitWindowsResponse>
    {
        [JsonProperty("status")] public string Status { get; set; }
    }

    /// <summary>What Do-ControlUpdateProgress is asked to do: CancelSearch, PauseDownload, ResumeDownload, ...</summary>
    public sealed class ControlItem
    {
        [JsonProperty("type")] public string type { get; set; }
    }

    /// <summary>Do-ControlUpdateProgress request.</summary>
    public sealed class ControlUpdateRequest : Serialization<ControlUpdateRequest>
    {
        [JsonProperty("control")] public ControlItem control { get; set; }
    }

    /// <summary>The outcome of one control.</summary>
    public sealed class ControlReturn
    {
        [JsonProperty("type")] public string type { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
    }

    /// <summary>Do-ControlUpdateProgress reply.</summary>
    public sealed class ControlUpdateResponse : Serialization<ControlUpdateResponse>
    {
        [JsonProperty("controlReturn")] public ControlReturn controlreturn { get; set; }
    }

    /// <summary>Get-Status request.</summary>
    public sealed class SystemUpdateStatusRequest : Serialization<SystemUpdateStatusRequest>
    {
        [JsonProperty("reportProgress")] public string reportProgress { get; set; }
    }
}
