/*
 * Reads the processor architecture once, through the native GetSystemInfo call in the static
 * constructor, and exposes it as a read-only integer.
 */
using GarneVel.Utilities.COM;

namespace GarneVel.Utilities
{
    public class ArchitectureDetector
    {
        public static int CpuArchitecture { get; }

        static ArchitectureDetector()
        {
            var systemInfo = new NativeMethod.SystemInfo();
            NativeMethod.GetSystemInfo(ref systemInfo);
            CpuArchitecture = systemInfo._processorArchitecture;
        }
    }
}
