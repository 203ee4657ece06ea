using Tvsu.Beans;
using Tvsu.Engine;

namespace Tvsu.GenericPackageInstaller
{
    /// <summary>Gives the installer for an update.</summary>
    public static class GenericPackageInstallerFactory
    {
        public static Tvsu.Engine.GenericPackageInstaller GetInstaller(Update update) => new Tvsu.Engine.GenericPackageInstaller(update);
    }
}
