namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    /// <summary>
    /// What happened to a store app package.
    /// </summary>
    public enum AppxDeploymentTrigger
    {
        Install,
        Uninstall,
    }
}
