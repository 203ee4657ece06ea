/*
 * Declares three cdecl imports whose signatures PInvokeHelper reuses as templates to bind the same
 * entry points in a library loaded by full path.
 */
namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    internal class MethodTemplate
    {
        [DllImport(@"JustTemplate.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RunTimeChangedMonitor(IntPtr hwnd, IntPtr hinstance, string lpszCmdLine, int nCmdShow);

        [DllImport(@"JustTemplate.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CallbackRegistry(CallbackDelegate callback, CallbackDelegate2 callback2);

        /// <summary>
        /// The native side writes into the StringBuilder, so callers size its capacity beforehand.
        /// </summary>
        [DllImport("JustTemplate.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetBIOSVersion(StringBuilder bio);
    }
}
