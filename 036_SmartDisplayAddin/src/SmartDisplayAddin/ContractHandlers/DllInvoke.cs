/*
 * Loads a native library by path and turns its exported functions into managed delegates. Init
 * calls LoadLibrary, keeps the handle in _hLib and logs it with the GetLastError value; Invoke
 * resolves a named export against that handle and wraps the address in a delegate of the requested
 * type, so Init has to run first.
 */
using System;
using System.Runtime.InteropServices;

using Evritra.VantageService.Utilities.LogUtil;

namespace SmartDisplayAddin.ContractHandlers
{
    public class DllInvoke
    {
        /// <summary>
        /// Stays zero until Init runs; LoadLibrary returns zero on failure, so a failed load also
        /// leaves it zero.
        /// </summary>
        private IntPtr _hLib = IntPtr.Zero;


        [DllImport("kernel32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern IntPtr GetProcAddress(IntPtr lib, String funcName);

        [DllImport("kernel32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern bool FreeLibrary(IntPtr lib);

        [DllImport("kernel32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern uint GetLastError(); //call this API to get the content of last error
        public Delegate Invoke(String apiName, Type t)
        {
            // GetProcAddress returns IntPtr.Zero for a missing export, and
            // GetDelegateForFunctionPointer then throws ArgumentNullException.
            IntPtr api = GetProcAddress(_hLib, apiName);
            Logger.Info(string.Format("[GpuOC][SmartOCAgent.GetProcAddress] apiName: {0}, api: {1}", apiName, api));

            return Marshal.GetDelegateForFunctionPointer(api, t);
        }

        public void Init(string dllPath)
        {
            try
            {
                _hLib = LoadLibrary(dllPath);
                // The error code is only logged and never stops the method; _hLib keeps
                // LoadLibrary's result either way.
                uint err = GetLastError();
                Logger.Info(string.Format("[GpuOC][SmartOCAgent.Initialize] LoadLibrary ret: {0}, error: {1}", _hLib, err));
            }
            catch (Exception e)
            {
                Logger.Info("[GpuOC][SmartOCAgent.Initialize] LoadLibrary exception: " + e.Message);
            }
        }
    }
}
