/*
 * Holds shared constants: relative XAML page paths for dependency and root-certificate screens,
 * and a named global event.
 */
namespace GarneVel.Protocol;

internal sealed class Constants
{
    public static readonly string InstallDependencyPage = "/Views/Dependency/InstallDependencyPage.xaml";

    /// <summary>
    /// Same page as InstallDependencyPage; the failed=true query selects its failure state.
    /// </summary>
    public static readonly string InstallDependencyFailedPage = "/Views/Dependency/InstallDependencyPage.xaml?failed=true";

    public static readonly string InstallRootCertPage = "/Views/Dependency/InstallRootCertPage.xaml";

    public static readonly string InstallRootCertFailedPage = "/Views/Dependency/InstallRootCertPage.xaml?failed=true";

    /// <summary>
    /// Also reuses InstallDependencyPage, selecting its upgrade state through upgrade=true.
    /// </summary>
    public static readonly string UpgradingDependencyPage = "/Views/Dependency/InstallDependencyPage.xaml?upgrade=true";

    /// <summary>
    /// The Global\ prefix places the named kernel event in the machine-wide namespace, so it is
    /// visible across sessions.
    /// </summary>
    public static readonly string RpcServerCreatedGlobalEventName = @"Global\ProtocolService.7791AFDA-1267-4B85-9255-B5568D4A9FDB";
}
