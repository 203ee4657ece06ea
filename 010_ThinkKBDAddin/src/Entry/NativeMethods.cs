/*
 * Declares Win32 functions from user32, Shcore and kernel32 for P/Invoke, each loading its DLL
 * only from System32, plus an enum of keyboard layout ids.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ThinkKBDAddin.Entry
{
    static class NativeMethods
    {
        [DllImport("user32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        [DllImport("Shcore.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int SetProcessDpiAwareness(int PROCESS_DPI_AWARENESS);

        [DllImport("user32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern IntPtr GetKeyboardLayout(uint idThread);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int GetLongPathName(
            [MarshalAs(UnmanagedType.LPWStr)]
             string path,
            [MarshalAs(UnmanagedType.LPWStr)]
             System.Text.StringBuilder longPath,
             int longPathLength);
    }
    internal enum KBDLayoutId
    {
        USEnglish = 1033,
        BelgianComma = 61470,
        Belgian_French = 2060,
        Arabic102_AZERTY = 61481,
        French = 1036,
        Canadian_French = 4105,             // 1/2 new LayoutID
        Canadian_FrenchLegacy = 3084,       // 2/2 legacy LayoutID
        German = 1031,
        GermanIBM = 61458,
        Swiss_German = 2055,
        Italian = 1040,
        Italian142 = 61443,
        Spanish = 1034,
        Spanish_Variation = 61574,
        Latin_American = 2058,
        Turkish_F = 61460
    }
}
