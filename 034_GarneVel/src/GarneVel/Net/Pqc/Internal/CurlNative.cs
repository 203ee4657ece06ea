/*
 * Declares the libcurl option, info and feature constants and the P/Invoke entry points the client
 * calls, and on Windows loads the native library from an explicit path before any of them is used.
 * The static constructor runs on the first call to any static method here, extern ones included,
 * so LoadNativeDll picks the architecture folder, probes candidate paths and loads the module with
 * LoadLibraryEx. Later DllImport calls naming LibName then bind to the module already in the
 * process. Reading the constants does not run it, because the compiler inlines them.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace GarneVel.Net.Pqc.Internal
{
    internal static class CurlNative
    {
        /// <summary>
        /// Every DllImport below names this file, and on Windows it is the same file name
        /// LoadNativeDll loads, so the imports bind to that already loaded module.
        /// </summary>
        internal const string LibName = "libcurl-pqc.dll";

        #region Flags & Options (copied from libcurl.so)
         
        internal const long CURL_GLOBAL_DEFAULT = 3L; /* all flags (functionality) */

        /// <summary>
        /// Option numbers follow libcurl's type bases: below 10000 the option takes a long, from
        /// 10000 a string or data pointer, from 20000 a function pointer. That decides which
        /// curl_easy_setopt overload to use: CURLOPT_URL 10002 goes through the IntPtr overload,
        /// CURLOPT_POST 47 through the long one.
        /// </summary>
        internal const int CURLOPT_URL = 10002;
        internal const int CURLOPT_PROXY = 10004;
        internal const int CURLOPT_WRITEFUNCTION = 20011;
        internal const int CURLOPT_WRITEDATA = 10001;
        internal const int CURLOPT_HTTPHEADER = 10023;
        internal const int CURLOPT_POST = 47;
        internal const int CURLOPT_POSTFIELDS = 10015;
        internal const int CURLOPT_POSTFIELDSIZE = 60;
        internal const int CURLOPT_PROXYAUTH = 111;
        internal const int CURLOPT_PROXYUSERNAME = 10175;
        internal const int CURLOPT_PROXYPASSWORD = 10176;
        internal const int CURLOPT_HTTPAUTH = 107;
        internal const int CURLOPT_USERNAME = 10173;
        internal const int CURLOPT_PASSWORD = 10174;
        internal const int CURLOPT_FOLLOWLOCATION = 52;
        internal const int CURLOPT_MAXREDIRS = 68;
        internal const int CURLOPT_HTTP_VERSION = 84;
        internal const int CURLOPT_ACCEPT_ENCODING = 10102;
        internal const int CURLOPT_SSLVERSION = 32;
        internal const int CURLOPT_SSL_OPTIONS = 216;
        internal const int CURLOPT_SSL_EC_CURVES = 10298;
        internal const int CURLOPT_SSL_VERIFYPEER = 64;
        internal const int CURLOPT_TCP_KEEPALIVE = 213;

        /// <summary>
        /// Sets every authentication bit except one, so the proxy or server may pick any scheme the
        /// library supports other than that one.
        /// </summary>
        internal const long CURLAUTH_ANY = 4294967279L;

        /// <summary>
        /// CURLINFO_HTTP_VERSION reports the negotiated version with these same numbers, so the
        /// client maps them back to Version objects after a transfer.
        /// </summary>
        internal const long CURL_HTTP_VERSION_NONE = 0L;
        internal const long CURL_HTTP_VERSION_1_0 = 1L;
        internal const long CURL_HTTP_VERSION_1_1 = 2L;
        internal const long CURL_HTTP_VERSION_2_0 = 3L;
        internal const long CURL_HTTP_VERSION_2TLS = 4L;
        internal const long CURL_HTTP_VERSION_2_PRIOR_KNOWLEDGE = 5L;
        internal const long CURL_HTTP_VERSION_3 = 30L;
        internal const long CURL_HTTP_VERSION_3ONLY = 31L;

        internal const int CURLOPT_HTTPGET = 80;
        internal const int CURLOPT_NOBODY = 44;
        internal const int CURLOPT_CUSTOMREQUEST = 10036;

        internal const int CURLOPT_HEADERFUNCTION = 20079;
        internal const int CURLOPT_HEADERDATA = 10029;


        /// <summary>
        /// Info ids carry their result type in the high bits: 0x100000 is a string result read
        /// through the out IntPtr overload of curl_easy_getinfo, and 0x200000 is a long read
        /// through the out long overload.
        /// </summary>
        internal const int CURLINFO_RESPONSE_CODE = 0x200002;
        internal const int CURLINFO_EFFECTIVE_URL = 0x100001;
        internal const int CURLINFO_HTTP_VERSION = 0x20002E;
        internal const int CURLINFO_PRIMARY_IP = 0x100020;
        internal const int CURLINFO_PRIMARY_PORT = 0x200028;

        internal const int CURLVERSION_NOW = 11;

        /// <summary>
        /// Bits tested against CurlVersionInfoData.Features to learn whether the loaded library was
        /// built with HTTP/2, Brotli, HTTP/3 or zstd support.
        /// </summary>
        internal const int CURL_VERSION_HTTP2 = 1 << 16;
        internal const int CURL_VERSION_BROTLI = 1 << 23;
        internal const int CURL_VERSION_HTTP3 = 1 << 25;
        internal const int CURL_VERSION_ZSTD = 1 << 26;
        #endregion

        /// <summary>
        /// Preload native libcurl binaries.
        /// </summary>
        static CurlNative()
        {
            // An exception here becomes a TypeInitializationException, and every later use of the
            // type rethrows it, so a failed load is not retried in the same process.
            LoadNativeDll();
        }

        /// <summary>
        /// Load libcurl-pqc.dll file.
        /// The native DLL file is copied in different folders with string value detected by RuntimeInformation.ProcessArchitecture.
        /// It's published in folder '[x64/x86, next to the managed assembly]' and '[runtimes/win-x64/native/, .Net Core].
        /// </summary>
        private static void LoadNativeDll()
        {
            // Off Windows the library is found by name through the assembly's dllmap (GarneVel.Net.Pqc.dll.config).
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;

            // Location is empty when the assembly was loaded from bytes rather than from a file,
            // which is the case rejected below.
            var dll = Path.GetDirectoryName(typeof(CurlNative).Assembly.Location);
            if (String.IsNullOrWhiteSpace(dll))
                throw new DllNotFoundException("Unable to determine the managed assembly directory for " + LibName + ".");

            var arch = GetArchitectureFolder();
            var dllPath = ResolveDllPath(dll, arch);

            // The default flags search for the library's dependencies in its own folder and in
            // System32 only, not in the working directory or PATH.
            var handle = LoadLibraryEx(dllPath);
            if (handle == IntPtr.Zero)
            {
                // GetLastWin32Error holds a meaningful value only because the import sets
                // SetLastError, and it is read straight after the failed call.
                var win32Exception = new Win32Exception(Marshal.GetLastWin32Error());
                throw new DllNotFoundException("Failed to load native dependency '" + dllPath + "'. " + win32Exception.Message, win32Exception);
            }
        }

        /// <summary>
        /// Returns the first file that exists. For arch x64 that is
        /// &lt;dir&gt;\x64\libcurl-pqc.dll. Only when Environment.Version.Major is above 4 (.NET 5
        /// and later; .NET Framework reports 4) does it go on to &lt;dir&gt;\libcurl-pqc.dll and
        /// &lt;dir&gt;\runtimes\win-x64\native\libcurl-pqc.dll. Otherwise it throws
        /// FileNotFoundException out of the static constructor.
        /// </summary>
        private static string ResolveDllPath(string assemblyDir, string arch)
        {
            var candidate = Path.Combine(assemblyDir, arch, LibName);
            if (File.Exists(candidate)) return candidate;

            if (Environment.Version.Major > 4)
            {
                candidate = Path.Combine(assemblyDir, LibName);
                if (File.Exists(candidate)) return candidate;

                candidate = Path.Combine(assemblyDir, "runtimes", "win-" + arch, "native", LibName);
                if (File.Exists(candidate)) return candidate;
            }

            throw new FileNotFoundException("Not able to find " + LibName + " under '" + assemblyDir + "'.");
        }

        /// <summary>
        /// Fetch architecture name with prefix.
        /// </summary>
        /// <returns></returns>
        private static string GetArchitectureFolder()
        {
            // An unlisted architecture yields an empty string, and Path.Combine drops empty
            // segments. The first probe then becomes the assembly directory itself, and the
            // runtimes probe looks under a folder named win- with no suffix.
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X86:
                    return "x86";
                case Architecture.X64:
                    return "x64";
                case Architecture.Arm64:
                    return "arm64";
                default:
                    return string.Empty;
            }
        }

        //reference to https://docs.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-loadlibraryexa?redirectedfrom=MSDN 
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LoadLibraryEx")]
        //flags will decide how to search for DLLs when loading libs 
        private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile = default,
            LoadLibraryExFlags
                dwFlags = LoadLibraryExFlags.LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR |
                          LoadLibraryExFlags.LOAD_LIBRARY_SEARCH_SYSTEM32);


        [Flags]
        private enum LoadLibraryExFlags : uint
        {
            /// <summary>
            /// Search this directory when loading a DLL that has dependencies. 
            /// Your application must ensure that all dependencies can be found, or the load operation will fail.
            /// </summary>
            LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR = 0x100,

            /// <summary>
            /// If this value is used, %windows%\system32 is searched for dependencies 
            /// such as DLLs that the DLL being loaded depends on. It also searches paths added by AddDLLDirectory by default.
            /// </summary>
            LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800,
        }

        #region DLLImport from libcurl-pqc.dll

        /// <summary>
        /// Must run once before any easy handle is created; PqcCurlClient does this through
        /// CurlGlobalState.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern CurlCode curl_global_init(long flags);

        /// <summary>
        /// Returns a pointer to data owned by libcurl, read here with PtrToStructure and not freed
        /// by the caller.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern IntPtr curl_version_info(int stamp);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern void curl_global_cleanup();

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern IntPtr curl_easy_init();

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern void curl_easy_cleanup(IntPtr easyHandle);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern CurlCode curl_easy_perform(IntPtr easyHandle);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Ansi)]
        internal static extern CurlCode curl_easy_setopt(IntPtr easyHandle, int option, string value);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern CurlCode curl_easy_setopt(IntPtr easyHandle, int option, long value);

        /// <summary>
        /// Carries string and data pointers and callback function pointers, whose memory must stay
        /// valid for as long as libcurl may use it.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern CurlCode curl_easy_setopt(IntPtr easyHandle, int option, IntPtr value);

        /// <summary>
        /// libcurl copies the header text into a new node and returns the list head; this is a new
        /// pointer when the list passed in is zero, and zero on allocation failure.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Ansi)]
        internal static extern IntPtr curl_slist_append(IntPtr list, string header);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern void curl_slist_free_all(IntPtr list);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern CurlCode curl_easy_getinfo(IntPtr easyHandle, int info, out long value);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        internal static extern CurlCode curl_easy_getinfo(IntPtr easyHandle, int info, out IntPtr value);

        #endregion

        /// <summary>
        /// Mirrors only the leading fields of libcurl's version data, up to and including features.
        /// The native struct goes on past them, but reading just this prefix is enough to reach
        /// Features.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct CurlVersionInfoData
        {
            internal int Age;
            internal IntPtr Version;
            internal uint VersionNumber;
            internal IntPtr Host;
            internal int Features;
        }

        /// <summary>
        /// Shared by the write and header callbacks: libcurl passes size*itemCount bytes at buffer,
        /// and any return value other than that product makes it abort the transfer with an error.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate UIntPtr CurlWriteCallback(IntPtr buffer, UIntPtr size, UIntPtr itemCount, IntPtr userData);
    }
}
