namespace Tvsu.Sdk.Event
{
    /// <summary>The progress of one process of an engine task.</summary>
    public interface IEvent
    {
        int Progress { get; set; }

        string ProcessName { get; set; }

        string GroupProcessName { get; set; }
    }
}
