using Tvsu.Sdk.Event;

namespace Tvsu.Engine.Process
{
    /// <summary>One step of an engine task, run by the task as PreProcess, Start, PostProcess on the task's session.</summary>
    public abstract class AbstractProcess
    {
        protected internal Tvsu.Engine.Session session;

        public abstract IEvent progress { get; }

        public abstract string GroupProcessName { get; }

        public abstract string processName { get; }

        public abstract void PreProcess();

        public abstract void Start();

        public abstract void PostProcess();

        public abstract void Cancel();
    }
}
