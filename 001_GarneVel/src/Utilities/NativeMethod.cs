using System.Runtime.InteropServices;

namespace GarneVel.Utilities
{
    /// <summary>kernel32 GetNativeSystemInfo, for the processor architecture (0 x86, 5 ARM, 9 x64, 12 ARM64).</summary>
    public static class NativeMethod
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct SystemInfo
        {
            public ushort _processorArchitecture;
            public ushort _reserved;
            public uint _pageSize;
            public IntPtr _minimumApplicationAddress;
            public IntPtr _maximumApplicationAddress;
            public IntPtr _activeProcessorMask;
            public uint _numberOfProcessors;
            public uint _processorType;
            public uint _allocationGranularity;
            public ushort _processorLevel;
            public ushort _processorRevision;
        }

        [DllImport("kernel32.dll", EntryPoint = "GetNativeSystemInfo")]
        public static extern void GetSystemInfo(ref SystemInfo systemInfo);
    }
}
