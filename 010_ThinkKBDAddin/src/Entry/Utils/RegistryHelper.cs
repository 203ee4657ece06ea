/*
 * Gathers Win32 declarations for registry and event handling, flag enums for access rights and key
 * options, and a managed check for whether a registry path exists. The native functions load from
 * System32 and return raw handles or codes, and callers combine them themselves. One example is
 * creating an event, passing it to RegNotifyChangeKeyValue with asynchronous set, then waiting on
 * it with WaitForSingleObject or WaitForMultipleObjects.
 */
using System;
using System.Runtime.InteropServices;

namespace ThinkKBDAddin.Entry.Utils
{
    public static class RegistryHelper
    {
        /// <summary>
        /// Values are combined with bitwise OR to form samDesired for RegOpenKeyEx; Read and
        /// Execute share the same value.
        /// </summary>
        [Flags()]
        public enum RegSAM
        {
            QueryValue = 0x000001,
            SetValue = 0x000002,
            CreateSubKey = 0x000004,
            EnumerateSubKeys = 0x000008,
            Notify = 0x000010,
            CreateLink = 0x000020,
            WOW64_32Key = 0x000200,
            WOW64_64Key = 0x000100,
            WOW64_Res = 0x000300,
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003f
        }
        /// <summary>
        /// Passed as dwOptions to RegOpenKeyEx.
        /// </summary>
        [Flags()]
        public enum RegOption
        {
            NonVolatile = 0x0000,
            Volatile = 0x0001,
            CreateLink = 0x0002,
            BackupRestore = 0x0004,
            OpenLink = 0x0008
        }

        /// <summary>
        /// Chooses the hive in IsRegPathExist; any value other than LocalMachine selects
        /// CurrentUser.
        /// </summary>
        public enum RegistryKeyType
        {
            CurrentUser = 0x0000,
            LocalMachine = 0x0001,
        }

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("kernel32.dll")]
        public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset,   bool bInitialState, string lpName);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("kernel32.dll")]
        public static extern IntPtr SetEvent(IntPtr lpEventAttributes);

        /// <summary>
        /// Returns a Win32 error code, zero on success. With asynchronous true the call returns at
        /// once, and hEvent is signaled when the key changes.
        /// </summary>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("Advapi32.dll")]
        public static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSubtree, int notifyFilter, IntPtr hEvent, bool asynchronous);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("Advapi32.dll")]
        public static extern int RegCreateKey(uint hKey, string lpSubKey, ref IntPtr phkResult);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyEx")]
        public extern static int RegOpenKeyEx(uint hKey, string lpSubKey, RegOption dwOptions, RegSAM samDesired, ref IntPtr phkResult);

        /// <summary>
        /// Predefined root handle value passed as hKey to RegCreateKey or RegOpenKeyEx.
        /// </summary>
        public static uint HKEY_LOCAL_MACHINE = 0x80000002;
        /// <summary>
        /// Notify filter bits, OR-ed together to form notifyFilter for RegNotifyChangeKeyValue.
        /// </summary>
        public static Int32 REG_NOTIFY_CHANGE_NAME =         0x00000001;
        public static Int32 REG_NOTIFY_CHANGE_ATTRIBUTES =   0x00000002;
        public static Int32 REG_NOTIFY_CHANGE_LAST_SET =     0x00000004;
        public static Int32 REG_NOTIFY_CHANGE_SECURITY =     0x00000008;
        /// <summary>
        /// Passed as dwMilliseconds to wait with no timeout.
        /// </summary>
        public const UInt32 INFINITE = 0xFFFFFFFF;

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("kernel32.dll")]
        public static extern UInt32 WaitForMultipleObjects(UInt32 nCount, IntPtr[] lpHandles, bool bWaitAll, UInt32 dwMilliseconds);


        /// <summary>
        /// check whether a subkey of the registry exists or not
        /// </summary>
        /// <param name="path">path of the subkey</param>
        /// <param name="registryType">RegistryKeyType.LocalMachine or RegistryKeyType.CurrentUser</param>
        public static bool IsRegPathExist(string path, RegistryKeyType registryType)
        {
            // Opens the 64-bit view of the chosen hive, so on 64-bit Windows the path is looked up
            // without WOW64 redirection, whatever the process bitness. Any exception, such as a
            // null path or denied access, is logged at Info level and reported as false, the same
            // as a missing path.
            bool pathExist = false;

            try
            {
                Microsoft.Win32.RegistryKey localKey;

                if (RegistryKeyType.LocalMachine == registryType)
                {
                    localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                }
                else
                {
                    localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64);
                }

                using (Microsoft.Win32.RegistryKey exist = localKey.OpenSubKey(path))
                {
                    if (null != exist)
                        pathExist = true;
                }
            }
            catch (Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("IsRegPathExist Error: " + ex.Message);
            }

            return pathExist;
        }
    }

    
}
