/*
 * Wraps the wintrust catalog administrator API to add and remove catalog files in the system
 * catalog store. It decides whether a catalog is installed by checking for the file in that
 * store's folder. Each add or remove opens its own admin context with DriverActionVerify and
 * releases it before returning.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.Utilities.CVHelper.Catalog {
    internal static class CatalogFileUtil {
        /// <summary>
        /// The last folder name is the same GUID as DriverActionVerify, so IsCatalogInstalled and
        /// RemoveAddinCatalogs look in the folder for the subsystem that the admin context uses.
        /// </summary>
        public const string RootDir = @"C:\Windows\System32\CatRoot\{F750E6C3-38EE-11D1-85E5-00C04FC295EE}";

        public static readonly Guid DriverActionVerify = new Guid("{f750e6c3-38ee-11d1-85e5-00c04fc295ee}");

        /// <summary>
        /// Returns true only when the catalog was added. The catalog handle from the add is
        /// released through ReleaseCatalogContext while the admin context is still open, which is
        /// why it is released first.
        /// </summary>
        public static bool AddCatalog(string catFilePath, string catStoreName) {
            if (!NativeMethods.CryptCATAdminAcquireContext(out var ptrAdmin, DriverActionVerify, 0)) {
                Logger.Trace("CAPI Error: Unable to obtain catalog administrator context");
                return false;
            }

            var ptrCatalog = NativeMethods.CryptCATAdminAddCatalog(ptrAdmin, catFilePath, catStoreName, 0);
            // A zero handle means the add failed; only the admin context exists at this point, so
            // it is the only thing released.
            if (ptrCatalog == IntPtr.Zero) {
                NativeMethods.CryptCATAdminReleaseContext(ptrAdmin, 0);
                Logger.Trace($"CAPI Error: Unable to add catalog file{catStoreName}");
                return false;
            }

            NativeMethods.CryptCATAdminReleaseCatalogContext(ptrAdmin, ptrCatalog, 0);
            NativeMethods.CryptCATAdminReleaseContext(ptrAdmin, 0);
            Logger.Trace($"{catStoreName} added successfully");
            return true;
        }

        /// <summary>
        /// Depends on catStoreName being the file name the catalog was stored under, which is the
        /// base name passed to CryptCATAdminAddCatalog.
        /// </summary>
        public static bool IsCatalogInstalled(string catStoreName) {
            return File.Exists($@"{RootDir}\{catStoreName}");
        }

        /// <summary>
        /// Returns false only when no admin context can be obtained. After that it returns true
        /// whatever CryptCATAdminRemoveCatalog reports, and the outcome shows only in the trace
        /// log.
        /// </summary>
        public static bool RemoveCatalog(string catStoreName) {
            if (!NativeMethods.CryptCATAdminAcquireContext(out var ptrAdmin, DriverActionVerify, 0)) {
                Logger.Trace("CAPI Error: Unable to obtain catalog administrator context");
                return false;
            }

            Logger.Trace(NativeMethods.CryptCATAdminRemoveCatalog(ptrAdmin, catStoreName, 0)
                ? $"{catStoreName} removed successfully"
                : "CAPI Error: Unable to remove catalog");
            if (ptrAdmin != IntPtr.Zero) {
                NativeMethods.CryptCATAdminReleaseContext(ptrAdmin, 0);
                Logger.Trace($"{catStoreName} cleanup successfully");
            }

            return true;
        }

        /// <summary>
        /// P/Invoke declarations for wintrust.dll. The Unicode charset and LPWStr marshalling pass
        /// paths and store names as UTF-16, matching the wide-character entry points.
        /// </summary>
        internal class NativeMethods {
            private const string WintrustDll = "wintrust.dll";

            [DllImport(WintrustDll, SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool CryptCATAdminAcquireContext([Out] out IntPtr catAdminHandle,
                [In, MarshalAs(UnmanagedType.LPStruct)]
                Guid subsystem, [In] int flags);

            [DllImport(WintrustDll, SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool
                CryptCATAdminReleaseContext([In] IntPtr catAdminHandle, [In] int flags);

            [DllImport(WintrustDll, SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool CryptCATAdminReleaseCatalogContext(
                [In] IntPtr catAdminHandle,
                [In] IntPtr catInfoHandle,
                [In] int flags);

            /// <summary>
            /// The flags parameter is declared as int, so it marshals as 32 bits in the call.
            /// </summary>
            [DllImport(WintrustDll, SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern IntPtr CryptCATAdminAddCatalog(
                [In] IntPtr catAdminHandle,
                [In, MarshalAs(UnmanagedType.LPWStr)]
                string strFile,
                [In, MarshalAs(UnmanagedType.LPWStr)]
                string strBase,
                [In] int flags);

            /// <summary>
            /// strFile is the store name, not a full path, as RemoveCatalog passes it.
            /// </summary>
            [DllImport(WintrustDll, SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool CryptCATAdminRemoveCatalog(
                [In] IntPtr catAdminHandle,
                [In, MarshalAs(UnmanagedType.LPWStr)]
                string strFile,
                [In] int flags
            );
        }
    }
}
