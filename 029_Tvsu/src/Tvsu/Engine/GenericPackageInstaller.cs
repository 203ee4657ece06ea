using Tvsu.Beans;

namespace Tvsu.Engine
{
    /// <summary>Installs one update package: runs its install command (PluginController.Install: signature checks first).</summary>
    public class GenericPackageInstaller
    {
        private readonly Update _update;

        public GenericPackageInstaller(Update update)
        {
            _update = update;
        }

        /// <summary>The install's progress, 0 to 100.</summary>
        public int Progress { get; set; }

        /// <summary>Runs the install; returnCode is the installer's exit code (-1 when it did not run or end).</summary>
        public bool InstallUpdate(ref int returnCode)
        {
            Progress = 0;
            int code;
            bool installed = Tvsu.Logic.PluginController.Install(_update, out code);
            returnCode = code;
            Progress = 100;
            return installed;
        }
    }
}
