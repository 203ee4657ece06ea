/*
 * Reads the native system information once, in a static constructor that runs before first use,
 * and exposes its processor architecture field unchanged as CpuArchitecture.
 */
namespace ValdeRel.Utils
{
    public class ArchitectureDetector
    {
        static ArchitectureDetector()
        {
            var systemInfo = new WindowsApiHelper.SYSTEM_INFO();
            WindowsApiHelper.GetNativeSystemInfo(ref systemInfo);
            CpuArchitecture = systemInfo.wProcessorArchitecture;
        }

        public static int CpuArchitecture { get; }
    }
}
