using System;
using System.Runtime.InteropServices;

namespace Evritra.RuntimeFullPathDllImport
{
    /// <summary>
    /// Binds the export of a native dll loaded by full path to a delegate: the export has the name of the template
    /// method (a DllImport declaration giving the signature). Off Windows the library is loaded with dlopen, the
    /// path read with '/' for '\'. Throws DllNotFoundException or EntryPointNotFoundException.
    /// </summary>
    public static class RuntimeFullPathDllImport<TDelegate> where TDelegate : class
    {
        public static TDelegate CreatePInvokeMethod(string dllPath, TDelegate template)
        {
            var name = ((Delegate)(object)template).Method.Name;
            var windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            var library = windows ? NativeLibrary.LoadLibrary(dllPath) : NativeLibrary.dlopen(dllPath.Replace('\\', '/'), 2);
            if (library == IntPtr.Zero)
            {
                throw new DllNotFoundException(dllPath);
            }

            var export = windows ? NativeLibrary.GetProcAddress(library, name) : NativeLibrary.dlsym(library, name);
            if (export == IntPtr.Zero)
            {
                throw new EntryPointNotFoundException(name + " in " + dllPath);
            }

            return (TDelegate)(object)Marshal.GetDelegateForFunctionPointer(export, typeof(TDelegate));
        }
    }

    internal static class NativeLibrary
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        internal static extern IntPtr GetProcAddress(IntPtr module, string name);

        [DllImport("libdl.so.2")]
        internal static extern IntPtr dlopen(string path, int flags);

        [DllImport("libdl.so.2")]
        internal static extern IntPtr dlsym(IntPtr handle, string name);
    }
}
