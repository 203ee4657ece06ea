using System.Threading.Tasks;

namespace GarneVel.Dependency
{
    /// <summary>Finds the version of the service package shipped with the app.</summary>
    internal interface IAppVersionDetector
    {
        Task<string> GetAppVersion();
    }
}
