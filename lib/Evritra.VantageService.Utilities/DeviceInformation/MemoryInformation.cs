using Microsoft.VisualBasic.Devices;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    /// <summary>
    /// This machine's physical memory, in bytes, read when asked.
    /// </summary>
    public class MemoryInformation
    {
        public long TotalSizeInBytes { get; } = (long)new ComputerInfo().TotalPhysicalMemory;

        public long AvaliableSize { get; } = (long)new ComputerInfo().AvailablePhysicalMemory;
    }
}
