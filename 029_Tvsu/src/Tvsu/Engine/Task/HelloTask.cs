using System.Collections.Generic;
using Tvsu.Engine.Process;

namespace Tvsu.Engine.Task
{
    /// <summary>Checks that the update server answers: its catalogue for this machine is fetched.</summary>
    public class HelloTask : Task
    {
        protected override IEnumerable<AbstractProcess> Processes()
        {
            yield return new HelpCenterQuestProcess(1, 1, folder => spDelegate?.Invoke(folder));
        }
    }
}
