namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using Evritra.RuntimeFullPathDllImport;

    /// <summary>
    /// PInvoke Helper.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class PInvokeHelper
    {
        /// <summary>
        /// Wait forever.
        /// </summary>
        public const uint INFINITE = 0xFFFFFFFF;

        /// <summary>
        /// Predefined handle of the current user registry hive.
        /// </summary>
        public static uint HKEY_CURRENT_USER = 0x80000001;

        /// <summary>
        /// Predefined handle of the local machine registry hive.
        /// </summary>
        public static uint HKEY_LOCAL_MACHINE = 0x80000002;

        /// <summary>
        /// Notify when a subkey is added or deleted.
        /// </summary>
        public static int REG_NOTIFY_CHANGE_NAME = 0x00000001;

        /// <summary>
        /// Notify when attributes of the key change.
        /// </summary>
        public static int REG_NOTIFY_CHANGE_ATTRIBUTES = 0x00000002;

        /// <summary>
        /// Notify when a value of the key changes.
        /// </summary>
        public static int REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;

        /// <summary>
        /// Notify when the security descriptor of the key changes.
        /// </summary>
        public static int REG_NOTIFY_CHANGE_SECURITY = 0x00000008;
        /// <summary>
        /// The leading backslash is needed because GetDirectoryName returns the folder without a
        /// trailing separator, so "D:\Addin" becomes "D:\Addin\TimeChangedMonitor.dll".
        /// </summary>
        private static string dllpath = @"\TimeChangedMonitor.dll";

        /// <summary>
        /// This has the same shape as a rundll32 entry point: window, instance, command line and
        /// show flag.
        /// </summary>
        public delegate void RunTimeChangedMonitorDelegate(IntPtr hwnd, IntPtr hinstance, string lpszCmdLine, int nCmdShow);

        /// <summary>
        /// These static initializers run the first time PInvokeHelper is touched. If one throws,
        /// every later use of the class fails with TypeInitializationException. If Location is
        /// null, the path collapses to the bare "\TimeChangedMonitor.dll".
        /// </summary>
        public static RunTimeChangedMonitorDelegate TimeChangedMonitorInterfaces = RuntimeFullPathDllImport<RunTimeChangedMonitorDelegate>.CreatePInvokeMethod(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location) + dllpath,
                    new RunTimeChangedMonitorDelegate(MethodTemplate.RunTimeChangedMonitor));
        /// <summary>
        /// All three delegates are bound to the same DLL file built from dllpath.
        /// </summary>
        public delegate void CallbackRegistryDelegate(CallbackDelegate callback, CallbackDelegate2 callback2);
        public static CallbackRegistryDelegate CallbackRegistryInterfaces = RuntimeFullPathDllImport<CallbackRegistryDelegate>.CreatePInvokeMethod(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location) + dllpath,
            new CallbackRegistryDelegate(MethodTemplate.CallbackRegistry));
        public delegate void GetBIOSVersionDelegate(StringBuilder bio);
        public static GetBIOSVersionDelegate GetBIOSVersionInterfaces = RuntimeFullPathDllImport<GetBIOSVersionDelegate>.CreatePInvokeMethod(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location) + dllpath,
            new GetBIOSVersionDelegate(MethodTemplate.GetBIOSVersion));

        /// <summary>
        /// UInt32 WaitForSingleObject (IntPtr hHandle, UInt32 dwMilliseconds);.
        /// Waits the single object.
        /// </summary>
        /// <returns>The for single object.</returns>
        /// <param name="hHandle">H handle.</param>
        /// <param name="dwMilliseconds">Dw milliseconds.</param>
        [DllImport(@"kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        /// <summary>
        /// Waits the N for multiple objects.
        /// </summary>
        /// <returns>The N for multiple objects.</returns>
        /// <param name="nCount">N count.</param>
        /// <param name="lpHandles">Lp handles.</param>
        /// <param name="bWaitAll">If set to <c>true</c> b wait all.</param>
        /// <param name="dwMilliseconds">Dw milliseconds.</param>
        [DllImport(@"kernel32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern uint WaitForMultipleObjects(uint nCount, IntPtr[] lpHandles, bool bWaitAll, uint dwMilliseconds);

        /// <summary>
        /// int RegNotifyChangeKeyValue(
        /// IntPtr hKey,
        /// bool watchSubtree,
        /// int notifyFilter,
        /// IntPtr hEvent,
        /// bool asynchronous);.
        /// Registries the notify change key value.
        /// </summary>
        /// <returns>The notify change key value.</returns>
        /// <param name="hKey">H key.</param>
        /// <param name="watchSubtree">If set to <c>true</c> watch subtree.</param>
        /// <param name="notifyFilter">Notify filter.</param>
        /// <param name="hEvent">H event.</param>
        /// <param name="asynchronous">If set to <c>true</c> asynchronous.</param>
        [DllImport(@"Advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int RegNotifyChangeKeyValue(
            IntPtr hKey,
            bool watchSubtree,
            int notifyFilter,
            IntPtr hEvent,
            bool asynchronous);

        /// <summary>
        /// IntPtr CreateEvent(
        /// IntPtr lpEventAttributes,
        /// bool bManualReset,
        /// bool bInitialState,
        /// string lpName).
        /// Creates the event.
        /// </summary>
        /// <returns>The event.</returns>
        /// <param name="lpEventAttributes">Lp event attributes.</param>
        /// <param name="bManualReset">If set to <c>true</c> b manual reset.</param>
        /// <param name="bInitialState">If set to <c>true</c> b initial state.</param>
        /// <param name="lpName">Lp name.</param>
        [DllImport(@"kernel32.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern IntPtr CreateEvent(
            IntPtr lpEventAttributes,
            bool bManualReset,
            bool bInitialState,
            string lpName);

        /// <summary>
        /// int RegOpenKeyEx(
        /// uint hKey,
        /// string lpSubKey,
        /// RegOption dwOptions,
        /// RegSAM samDesired,
        /// ref IntPtr phkResult).
        /// Openkeyex the specified hKey, lpSubKey, dwOptions, samDesired and phkResult.
        /// </summary>
        /// <returns>The openkeyex.</returns>
        /// <param name="hKey">H key.</param>
        /// <param name="lpSubKey">Lp sub key.</param>
        /// <param name="dwOptions">Dw options.</param>
        /// <param name="samDesired">Sam desired.</param>
        /// <param name="phkResult">Phkresult.</param>
        [DllImport(@"advapi32.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int RegOpenKeyEx(
             uint hKey,
             string lpSubKey,
             RegOption dwOptions,
             RegSAM samDesired,
             ref IntPtr phkResult);

        /// <summary>
        /// int RegCloseKey(IntPtr hKey);.
        /// Regcloses the key.
        /// </summary>
        /// <returns>The closekey.</returns>
        /// <param name="hKey">H key.</param>
        [DllImport(@"advapi32.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Declares the registry key options.
        /// </summary>
        public enum RegOption
        {
            /// <summary>
            /// Passed as the options argument of RegOpenKeyEx, where NonVolatile (0) is a plain
            /// open and OpenLink opens a symbolic link key itself rather than its target. Volatile
            /// and CreateLink take effect only when a key is created.
            /// </summary>
            NonVolatile = 0,
            Volatile = 1,
            CreateLink = 2,
            BackupRestore = 4,
            OpenLink = 8,
        }

        /// <summary>
        /// Declares the registry key access rights.
        /// </summary>
        [Flags]
        public enum RegSAM
        {
            /// <summary>
            /// Single rights can be OR'd together. A key handed to RegNotifyChangeKeyValue must
            /// have been opened with Notify, or the watch call fails.
            /// </summary>
            QueryValue = 0x00000001,
            SetValue = 0x00000002,
            CreateSubKey = 0x00000004,
            EnumerateSubKeys = 0x00000008,
            Notify = 0x00000010,
            CreateLink = 0x00000020,
            /// <summary>
            /// The WOW64 bits pick the 32-bit or 64-bit registry view, so set at most one of them.
            /// </summary>
            WOW64_32Key = 0x00000200,
            WOW64_64Key = 0x00000100,
            /// <summary>
            /// This is the mask covering both WOW64 bits. It is for testing a value, not for
            /// passing to RegOpenKeyEx.
            /// </summary>
            WOW64_Res = 0x00000300,
            /// <summary>
            /// 0x20000 (standard read) | QueryValue 0x1 | EnumerateSubKeys 0x8 | Notify 0x10 =
            /// 0x20019, so Read already allows change notification.
            /// </summary>
            Read = 0x00020019,
            /// <summary>
            /// 0x20000 | SetValue 0x2 | CreateSubKey 0x4 = 0x20006.
            /// </summary>
            Write = 0x00020006,
            /// <summary>
            /// Execute has the same value as Read, so both names map to one enum value and compare
            /// equal.
            /// </summary>
            Execute = 0x00020019,
            /// <summary>
            /// This is the broadest right; on HKEY_LOCAL_MACHINE keys it generally needs an
            /// elevated process.
            /// </summary>
            AllAccess = 0x000f003f,
        }
    }
}
