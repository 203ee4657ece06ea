using System.Threading.Tasks;

namespace GarneVel.Dependency
{
    /// <summary>Asks the user whether the missing dependencies may be installed.</summary>
    public delegate Task<bool> AllowInstallingDependencyDelegate(DependencyAgent.DependencyStatus status);

    /// <summary>Shows the given page (a web UI address or a dependency page name) in the main window.</summary>
    public delegate void NavigatePageDelegate(string url);
}
