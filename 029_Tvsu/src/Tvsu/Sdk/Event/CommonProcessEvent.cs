namespace Tvsu.Sdk.Event
{
    /// <summary>A process's progress (percent done).</summary>
    public class CommonProcessEvent : IEvent
    {
        public int Progress { get; set; }
        public string ProcessName { get; set; }
        public string GroupProcessName { get; set; }
    }
}
