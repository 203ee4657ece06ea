using System;
using System.Runtime.InteropServices;

namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    /// <summary>
    /// Reports whether a packaged app family has an installed package, by listing the family's
    /// packages and reading the version of the first one.
    /// </summary>
    internal static class InstallationChecker
    {
        // https://docs.microsoft.com/en-us/windows/win32/winprog/windows-data-types
        internal const int SIZEOF_WCHAR = 2;
        internal const int PACKAGE_INFORMATION_BASIC = 0;
        /// <summary>
        /// Filter passed to both lookup calls. Both must use the same filter so the count and
        /// length from the first call fit the second.
        /// </summary>
        internal const int PACKAGE_FILTER_HEAD = 16;
        // https://learn.microsoft.com/en-us/windows/win32/api/appmodel/ns-appmodel-package_version
        [StructLayout(LayoutKind.Sequential)]
        private struct PACKAGE_VERSION
        {
            /// <summary>
            /// Field order Revision, Build, Minor, Major matches the native layout. Reordering
            /// would swap the version parts.
            /// </summary>
            public ushort Revision;
            public ushort Build;
            public ushort Minor;
            public ushort Major;

            public Version ToVersion()
            {
                return new Version(Major, Minor, Build, Revision);
            }
        }

        // reference: https://learn.microsoft.com/en-us/windows/win32/api/appmodel/ns-appmodel-package_id
        // To get this structure, call PackageIdFromFullName to parse the string into this structure.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class PACKAGE_ID
        {
            /// <summary>
            /// A class, not a struct, so Marshal.PtrToStructure can fill an existing instance. The
            /// IntPtr fields point into the native buffer and are invalid once it is freed. Only
            /// version is copied out by value.
            /// </summary>
            public uint reserved;
            public AppxPackageArchitecture processorArchitecture;
            public PACKAGE_VERSION version;
            public IntPtr name;
            public IntPtr publisher;
            public IntPtr resourceId;
            public IntPtr publisherId;
        }


        // https://learn.microsoft.com/en-us/uwp/api/windows.applicationmodel.packagearchitecture
        internal enum AppxPackageArchitecture : int
        {
            X86 = 0,
            ARM = 5,
            X64 = 9,
            Neutral = 11,
            ARM64 = 12,
            X86OnARM = 14,
            Unknown = 65535
        }

        //
        // reference: https://learn.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-findpackagesbypackagefamily
        // If this function succeeds when retrieving non-initial values, it returns ERROR_SUCCESS.
        // If this function succeeds when retrieving initial values (that is, when bufferLength and buffer are NULL), it returns ERROR_INSUFFICIENT_BUFFER.
        // If this function fails, it returns a system error code.
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindPackagesByPackageFamily")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int FindPackagesByPackageFamilyInitial(
            string packageFamilyName,
            int packageFilters,
            ref int count,
            IntPtr packageFullNames,
            ref int bufferLength,
            IntPtr buffer,
            IntPtr packageProperties);

        // https://learn.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-findpackagesbypackagefamily
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindPackagesByPackageFamily")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int FindPackagesByPackageFamily(
            string packageFamilyName,
            int packageFilters,
            ref int count,
            IntPtr[] packageFullNames,
            ref int bufferLength,
            IntPtr buffer,
            IntPtr packageProperties);

        // reference: https://learn.microsoft.com/en-us/windows/win32/api/appmodel/nf-appmodel-packageidfromfullname
        // This function parses a full name string and gets a structure of package ID information.
        // To get the package ID information, call the PackageIdFromFullName function twice. On the first call, you pass in a zero bufferlength parameter.
        // The function then returns ERROR_INSUFFICIENT_BUFFER and sets the value of bufferlength to the required buffer length. On the second call,
        // call malloc using bufferlength to allocate memory for the buffer.
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "PackageIdFromFullName")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int PackageIdFromFullName(
            string packageFullName,
            int flags,
            ref int bufferLength,
            IntPtr buffer);

        public static string VantageFamilyName = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        public static string VantageBetaFamilyName = "E046963F.EvritraCompanionBeta_k1h2ywk1493x8";
        public static string SettingsForEnterpriseFamiliyName = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";

        /// <summary>
        /// Every failure path in GetAppxVersion returns null, so an error reads as not installed.
        /// </summary>
        public static bool IsPackageInstalled(string packageName)
        {
            string version = GetAppxVersion(packageName);

            if (!String.IsNullOrEmpty(version))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Two-call pattern. The first call with no buffers only reports the package count and the
        /// buffer length in characters; the second fills them.
        /// </summary>
        private static string GetAppxVersion(string packagePfn)
        {
            int count = 0;
            int bufferLength = 0;
            int result = FindPackagesByPackageFamilyInitial(packagePfn, PACKAGE_FILTER_HEAD, ref count,
                IntPtr.Zero, ref bufferLength, IntPtr.Zero, IntPtr.Zero);

            // The first call's result is not checked, so count alone decides. With no installed
            // package, count stays 0 and the method returns null.
            if (count > 0)
            {
                IntPtr[] packageFullNames = new IntPtr[count];

                // bufferLength counts UTF-16 characters, so the byte size is doubled. For example,
                // 60 characters need 120 bytes.
                IntPtr buffer = Marshal.AllocHGlobal(bufferLength * SIZEOF_WCHAR);
                result = FindPackagesByPackageFamily(packagePfn, PACKAGE_FILTER_HEAD, ref count,
                    packageFullNames, ref bufferLength, buffer, IntPtr.Zero);
                // Only the first full name is used. Its pointer points into buffer, so the string
                // must be copied out before the buffer is freed below.
                string packageFullName = Marshal.PtrToStringUni(packageFullNames[0]);
                // free allocated buffer
                Marshal.FreeHGlobal(buffer);
                // now package full name is given, call PackageIdFromFullName to get
                // packageID. Pass a value which is set to zero instead of NULL.
                bufferLength = 0;
                // With zero length and no buffer, a parsable name returns the insufficient-buffer
                // code and sets the needed length in bytes. Any other code gives null.
                int rc = PackageIdFromFullName(packageFullName, 0, ref bufferLength, IntPtr.Zero);
                if (rc != (int)Win32Error.InsufficientBuffer)
                {
                    return null;
                }
                else // buffer length assigned
                {
                    // allocate buffer to get packageID
                    buffer = Marshal.AllocHGlobal(bufferLength);
                    // retrieve the package ID
                    rc = PackageIdFromFullName(packageFullName, 0, ref bufferLength, buffer);

                    PACKAGE_ID packageID = new PACKAGE_ID();
                    // reference: https://stackoverflow.com/a/1771214
                    Marshal.PtrToStructure(buffer, packageID);
                    // free allocated buffer.

                    Marshal.FreeHGlobal(buffer);

                    if (rc != (int)Win32Error.Success)
                    {
                        return null;
                    }
                    // Reads only the version, which PtrToStructure copied into the managed object
                    // before the buffer was freed.
                    string version = packageID.version.ToVersion().ToString();
                    return version;
                }
            }

            return null;
        }
    }
}
