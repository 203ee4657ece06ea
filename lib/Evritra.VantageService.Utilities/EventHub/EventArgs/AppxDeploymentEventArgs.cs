using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    /// <summary>
    /// A store app package installed or removed.
    /// </summary>
    public enum AppxDeploymentTrigger
    {
        Install,
        Uninstall,
        // Other names the addins use: a package arriving (installed) is its install.
        AppArrived = Install,
        AppxInstalled = Install,
        UNINSTALL = Uninstall,
        UnInstall = Uninstall
    }

    public class AppxDeploymentEventArgs : Serialization<AppxDeploymentEventArgs>
    {
        [JsonProperty("trigger")]
        public AppxDeploymentTrigger Trigger { get; set; }
        /// <summary>
        /// The package family name of the app.
        /// </summary>
        [JsonProperty("appxPfn")]
        public string AppxPfn { get; set; }
        /// <summary>
        /// The user the package was deployed for.
        /// </summary>
        [JsonProperty("user")]
        public string User { get; set; }
    }
}
