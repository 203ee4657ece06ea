using System;
using System.Runtime.InteropServices;

namespace ThinkSpectrumAddin.Common
{
    class PInvokeHelper
    {
        /// <summary>
        /// The import is loaded only from System32, and SetLastError keeps the Win32 error
        /// available to Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll",
            SetLastError = true,
            CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.Winapi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool SetProcessDpiAwarenessContext(Int32 dpiContext);

        /// <summary>
        /// Returns false when the OS call fails, for example when awareness is already set for the
        /// process, and when the entry point is missing on older Windows, which raises an exception
        /// that is caught here.
        /// </summary>
        public static bool SetPerMonitorV2DPIAwareness()
        {
            bool bRetValue = false;
            try
            {
                bRetValue = SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
            }
            catch (Exception ex)
            {
                bRetValue = false;
            }
            return bRetValue;
        }

        // A DPI-aware process is one that has been made aware of how 
        // the screen is to be interpreted in terms of pixels.
        private const int DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4;
    }
}
