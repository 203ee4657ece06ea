namespace Tvsu.Sdk.Event
{
    /// <summary>A task's progress: its running process's event (null before the first process starts).</summary>
    public class TaskEvent
    {
        public bool Running { get; set; }

        public IEvent CurrentProcess { get; set; }

        public int Progress => CurrentProcess?.Progress ?? (Running ? 0 : 100);
    }
}
