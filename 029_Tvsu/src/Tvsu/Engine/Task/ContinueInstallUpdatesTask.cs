using System.Collections.Generic;
using Tvsu.Engine.Process;

namespace Tvsu.Engine.Task
{
    /// <summary>Installs updates already downloaded (after a restart).</summary>
    public class ContinueInstallUpdatesTask : Task
    {
        protected override IEnumerable<AbstractProcess> Processes()
        {
            yield return new PackageInstallerProcess();
        }
    }
}
