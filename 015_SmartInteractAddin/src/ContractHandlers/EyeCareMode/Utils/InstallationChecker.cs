/*
 * Reports whether a packaged app family is installed by reading the version of its first head
 * package. IsPackageInstalled relies on GetAppxVersion. GetAppxVersion calls the package-family
 * query twice, first only for sizes and then into buffers. It turns the first full name into a
 * PACKAGE_ID through a second size-then-fill pair of calls. Any failure along this path yields
 * null, which IsPackageInstalled reads as not installed.
 */
namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Checker for UWP app installation.
    /// </summary>
    internal static class InstallationChecker
    {
        /// <summary>
        /// The family query reports bufferLength in UTF-16 characters, so it is multiplied by this
        /// to get bytes.
        /// </summary>
        internal const int SIZEOF_WCHAR = 2;

        internal const int PACKAGE_INFORMATION_BASIC = 0;

        /// <summary>
        /// Passed to both family queries so that only head (main) packages are listed.
        /// </summary>
        internal const int PACKAGE_FILTER_HEAD = 0x00000010;

        /// <summary>
        /// Vantage Package Family Name.
        /// </summary>
        public static string VantageFamilyName = "E046963F.EvritraCompanion_k1h2ywk1493x8";

        /// <summary>
        /// Vantage Beta Package Family Name.
        /// </summary>
        public static string VantageBetaFamilyName = "E046963F.EvritraCompanionBeta_k1h2ywk1493x8";

        /// <summary>
        /// Settings Package Family Name.
        /// </summary>
        public static string SettingsForEnterpriseFamiliyName = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";

        /// <summary>
        /// For applications that do not have supplemental authorization package with different package family name,
        /// simply check whether the package is installed.
        /// </summary>
        /// <param name="packageName">package family name.</param>
        /// <returns>true if the package is installed.</returns>
        public static bool IsPackageInstalled(string packageName)
        {
            // A null or empty version string, which covers every failure path in GetAppxVersion,
            // means false.
            if (!string.IsNullOrEmpty(GetAppxVersion(packageName)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This is the same native export declared with an IntPtr for the names array, so
        /// IntPtr.Zero can be passed on the first, size-only call.
        /// </summary>
        [DllImport(@"kernel32.dll", EntryPoint = "FindPackagesByPackageFamily", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int FindPackagesByPackageFamilyInitial(
            string packageFamilyName,
            int packageFilters,
            ref int count,
            IntPtr packageFullNames,
            ref int bufferLength,
            IntPtr buffer,
            IntPtr packageProperties);

        /// <summary>
        /// On the filling call, each array slot receives a pointer into the character buffer passed
        /// after it.
        /// </summary>
        [DllImport(@"kernel32.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int FindPackagesByPackageFamily(
            string packageFamilyName,
            int packageFilters,
            ref int count,
            IntPtr[] packageFullNames,
            ref int bufferLength,
            IntPtr buffer,
            IntPtr packageProperties);

        /// <summary>
        /// This is called once with a null buffer to learn the byte size, then again to fill that
        /// buffer with a PACKAGE_ID.
        /// </summary>
        [DllImport(@"kernel32.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
         private static extern int PackageIdFromFullName(
            string packageFullName,
            int flags,
            ref int bufferLength,
            IntPtr buffer);

        /// <summary>
        /// Details about the version of a package.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PACKAGE_VERSION
        {
            /// <summary>
            /// Fields run from Revision up to Major to match the native layout; ToVersion passes
            /// them to Version in major-first order.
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

        /// <summary>
        /// PACKAGE_ID is a class so Marshal.PtrToStructure can fill an existing instance. Its name
        /// and publisher fields stay as raw pointers and are not read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class PACKAGE_ID
        {
            public uint reserved;
            public AppxPackageArchitecture processorArchitecture;
            public PACKAGE_VERSION version;
            public IntPtr name;
            public IntPtr publisher;
            public IntPtr resourceId;
            public IntPtr publisherId;
        }

        internal enum AppxPackageArchitecture
        {
            X86 = 0,
            ARM = 5,
            X64 = 9,
            Neutral = 0xB,
            ARM64 = 0xC,
            X86OnARM = 0xE,
            Unknown = 0xFFFF,
        }

        private static string GetAppxVersion(string packagePfn)
        {
            int count = 0;
            int bufferLength = 0;

            // Return code is ignored; only count, which stays 0 when nothing matches, decides
            // whether to continue.
            FindPackagesByPackageFamilyInitial(packagePfn, PACKAGE_FILTER_HEAD, ref count, IntPtr.Zero, ref bufferLength, IntPtr.Zero, IntPtr.Zero);
            if (count > 0)
            {
                IntPtr[] PackageFullNames = new IntPtr[count];
                IntPtr bufferPtr = Marshal.AllocHGlobal(bufferLength * SIZEOF_WCHAR);

                FindPackagesByPackageFamily(packagePfn, PACKAGE_FILTER_HEAD, ref count, PackageFullNames, ref bufferLength, bufferPtr, IntPtr.Zero);

                // Only the first full name is used. It is copied into a managed string before the
                // buffer it points into is freed.
                string FullName = Marshal.PtrToStringUni(PackageFullNames[0]);
                Marshal.FreeHGlobal(bufferPtr);

                // Reset so the size query fills bufferLength; any result other than 122 from it
                // makes the lookup return null.
                bufferLength = 0;
                if (122 != PackageIdFromFullName(FullName, 0, ref bufferLength, IntPtr.Zero))
                {
                    return null;
                }

                bufferPtr = Marshal.AllocHGlobal(bufferLength);
                int result = PackageIdFromFullName(FullName, 0, ref bufferLength, bufferPtr);
                PACKAGE_ID packageId = new PACKAGE_ID();
                // The structure is copied out before the buffer is freed, and result is checked
                // only afterwards.
                Marshal.PtrToStructure(bufferPtr, packageId);
                Marshal.FreeHGlobal(bufferPtr);

                if (result != 0)
                {
                    return null;
                }

                return packageId.version.ToVersion().ToString();
            }

            return null;
        }
    }
}
