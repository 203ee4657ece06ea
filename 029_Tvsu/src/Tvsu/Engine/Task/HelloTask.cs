using System.Collections.Generic;
using Tvsu.Engine.Process;

namespace Tvsu.Engine.Task
{
    /// <summary>Checks that the update server answers.</summary>
    public class HelloTask : Task
    {
        protected override IEnumerable<AbstractProcess> Processes()
        {
            yield return EngineSteps.Hello();
        }
    }
}
