using System.Runtime.InteropServices;

namespace GarneVel.Utilities
{
    /// <summary>The active power plan's "turn off the display after" time, in seconds, on AC or on battery (DC).</summary>
    public static class ScreenOffTimeHelper
    {
        private static readonly Guid SubgroupVideo = new Guid("7516b95f-f776-4464-8c53-06167f40cc99");
        private static readonly Guid VideoIdle = new Guid("3c0bc021-c8a8-4e07-a973-6b14cbcb2b7e");

        [DllImport("powrprof.dll")]
        private static extern uint PowerGetActiveScheme(IntPtr rootPowerKey, out IntPtr activePolicyGuid);

        [DllImport("powrprof.dll")]
        private static extern uint PowerReadACValueIndex(IntPtr rootPowerKey, ref Guid scheme, ref Guid subGroup, ref Guid setting, out uint value);

        [DllImport("powrprof.dll")]
        private static extern uint PowerReadDCValueIndex(IntPtr rootPowerKey, ref Guid scheme, ref Guid subGroup, ref Guid setting, out uint value);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        public static int GetScreenTimeout(bool ac)
        {
            var error = PowerGetActiveScheme(IntPtr.Zero, out var schemePtr);
            if (error != 0)
            {
                throw new InvalidOperationException($"PowerGetActiveScheme failed: {error}");
            }
            try
            {
                var scheme = Marshal.PtrToStructure<Guid>(schemePtr);
                var subGroup = SubgroupVideo;
                var setting = VideoIdle;
                uint seconds;
                error = ac ? PowerReadACValueIndex(IntPtr.Zero, ref scheme, ref subGroup, ref setting, out seconds)
                    : PowerReadDCValueIndex(IntPtr.Zero, ref scheme, ref subGroup, ref setting, out seconds);
                if (error != 0)
                {
                    throw new InvalidOperationException($"Reading the display timeout failed: {error}");
                }
                return (int)seconds;
            }
            finally
            {
                LocalFree(schemePtr);
            }
        }
    }
}
