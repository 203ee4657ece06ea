using Tvsu.Sdk.Event;

namespace Tvsu.Engine.Process
{
    /// <summary>A step the engine's tasks add to its own processes: its name and group, its progress (0 to 100) and whether it was canceled.</summary>
    public abstract class EngineStepProcess : AbstractProcess
    {
        protected readonly CommonProcessEvent Event;

        protected volatile bool Canceled;

        protected EngineStepProcess(string processName, string groupProcessName)
        {
            Event = new CommonProcessEvent { ProcessName = processName, GroupProcessName = groupProcessName };
        }

        public override IEvent progress => Event;

        public override string GroupProcessName => Event.GroupProcessName;

        public override string processName => Event.ProcessName;

        public override void PreProcess()
        {
            Event.Progress = 0;
        }

        public override void PostProcess()
        {
            Event.Progress = 100;
        }

        public override void Cancel()
        {
            Canceled = true;
        }
    }
}
