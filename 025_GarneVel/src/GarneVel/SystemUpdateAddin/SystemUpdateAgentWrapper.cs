namespace GarneVel.SystemUpdateAddin
{
    /// <summary>The agent as the dock-connection handler receives it (it calls none of its members yet).</summary>
    public class SystemUpdateAgentWrapper
    {
    }
}
