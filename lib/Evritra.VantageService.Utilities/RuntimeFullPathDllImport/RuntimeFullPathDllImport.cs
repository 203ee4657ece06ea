using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Evritra.RuntimeFullPathDllImport
{
    /// <summary>
    /// Binds a delegate to the export of a native library loaded by its full path; the export is named after
    /// the template's method. When the library or export is missing, the template (a DllImport) is returned.
    /// Off Windows the library is opened with dlopen (backslashes read as separators, "X.dll" also tried as "libX.so").
    /// </summary>
    public static class RuntimeFullPathDllImport<TDelegate> where TDelegate : class
    {
        public static TDelegate CreatePInvokeMethod(string dllPath, TDelegate template)
        {
            try
            {
                var name = ((Delegate)(object)template).Method.Name;
                var function = Load(dllPath, name);
                if (function != IntPtr.Zero)
                {
                    return (TDelegate)(object)Marshal.GetDelegateForFunctionPointer(function, typeof(TDelegate));
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"RuntimeFullPathDllImport {dllPath}: {e.Message}");
            }
            return template;
        }

        private static IntPtr Load(string dllPath, string name)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var module = NativeLoader.LoadLibrary(dllPath);
                return module == IntPtr.Zero ? IntPtr.Zero : NativeLoader.GetProcAddress(module, name);
            }
            var path = dllPath.Replace('\\', '/');
            var handle = NativeLoader.dlopen(path, 2);
            if (handle == IntPtr.Zero)
            {
                handle = NativeLoader.dlopen(Path.Combine(Path.GetDirectoryName(path), "lib" + Path.GetFileNameWithoutExtension(path) + ".so"), 2);
            }
            return handle == IntPtr.Zero ? IntPtr.Zero : NativeLoader.dlsym(handle, name);
        }
    }

    internal static class NativeLoader
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        internal static extern IntPtr GetProcAddress(IntPtr module, string name);

        [DllImport("libdl.so.2")]
        internal static extern IntPtr dlopen(string path, int flags);

        [DllImport("libdl.so.2")]
        internal static extern IntPtr dlsym(IntPtr handle, string name);
    }
}
