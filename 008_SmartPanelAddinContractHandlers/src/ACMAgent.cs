using System;
using System.Runtime.InteropServices;

namespace SmartPanelAddin.ContractHandlers
{
    /// <summary>
    /// Windows' auto colour management (ACM) and HDR state of the built-in panel, through the display colour
    /// library ACMSDK.dll (bool is the 4-byte BOOL of the P/Invoke default).
    /// </summary>
    public static class ACMAgent
    {
        private const string NativeDllName = "ACMSDK.dll";

        /// <summary>
        /// The panel is one the colour tools are tuned for.
        /// </summary>
        [DllImport(NativeDllName)]
        public static extern bool GetWhiteListStatus();

        /// <summary>
        /// The panel and the OS support auto colour management.
        /// </summary>
        [DllImport(NativeDllName)]
        public static extern bool GetAbility();

        [DllImport(NativeDllName)]
        public static extern bool GetACMStatus();

        [DllImport(NativeDllName)]
        public static extern bool SetACMStatus(bool enable);

        [DllImport(NativeDllName)]
        public static extern bool GetHDRStatus();

        /// <summary>
        /// 1 on Windows 11 24H2 (build 26100) or later, else 0.
        /// </summary>
        public static ulong GetIs24H2OrLater()
        {
            var os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.Major >= 10 && os.Version.Build >= 26100 ? 1UL : 0UL;
        }
    }
}
