namespace Tvsu.Engine
{
    /// <summary>What an install request asks the engine to do in its own process: prefetch, install, or update the BIOS.</summary>
    public enum VantageSystemInProcessCommand
    {
        AC_Prefetch,
        AC_Install,
        AC_BIOSUpdate,
    }
}
