using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// This machine's registry, shared by its callers.
    /// </summary>
    public static class Device
    {
        public static IRegistryQuery Registry { get; } = new RegistryHelper();
    }
}
