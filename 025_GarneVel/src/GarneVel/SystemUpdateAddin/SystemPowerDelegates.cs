namespace GarneVel.SystemUpdateAddin
{
    /// <summary>Called when the system is about to suspend (power broadcast).</summary>
    public delegate void OnSystemSuspendDelegate();

    /// <summary>Called when the system has resumed from suspend.</summary>
    public delegate void OnSystemResumeDelegate();
}
