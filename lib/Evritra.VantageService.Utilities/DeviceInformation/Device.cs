using System.Collections.Generic;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    /// <summary>
    /// Facts about this machine: firmware and product data, processor, operating system, the device tags other
    /// software sets, and access to the registry.
    /// </summary>
    public static class Device
    {
        public static SmbiosInformation Smbios { get; } = new SmbiosInformation();

        public static ProcessorInformation Processor { get; } = new ProcessorInformation();

        public static OsInformation Os { get; } = new OsInformation();

        public static TagInformation Tag { get; } = new TagInformation();

        public static IRegistryQuery Registry { get; } = new RegistryHelper();

        public static MemoryInformation MemoryUsage => new MemoryInformation();
    }
}
