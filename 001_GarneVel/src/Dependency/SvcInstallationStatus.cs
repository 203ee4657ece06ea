namespace GarneVel.Dependency
{
    /// <summary>Steps of a service installation, as its metrics report them.</summary>
    public enum SvcInstallationStatus
    {
        StartInstall,
        StartUpgrade,
        Success,
        Fail
    }
}
