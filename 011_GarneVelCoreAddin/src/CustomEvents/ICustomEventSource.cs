namespace GarneVel.CoreAddin.CustomEvents
{
    /// <summary>
    /// A source of custom events that CustomEvents starts and stops with the addin.
    /// </summary>
    public interface ICustomEventSource
    {
        void Start();

        void Stop();
    }
}
