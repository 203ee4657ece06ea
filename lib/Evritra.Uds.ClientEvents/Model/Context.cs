namespace Evritra.Uds.ClientEvents.Model
{
    /// <summary>What is known about the moment an event was logged (its session).</summary>
    public class Context
    {
        public EnvironmentContext Environment { get; set; }
    }
}
