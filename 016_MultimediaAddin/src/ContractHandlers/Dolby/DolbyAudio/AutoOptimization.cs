/*
 * Binds four native entry points of EventMonitor.dll, located in the Dolby runtime assembly
 * directory, to public static delegates. MethodTemplate holds only the P/Invoke signatures.
 * AutoOptimization passes each signature, together with the full DLL path, to
 * RuntimeFullPathDllImport to create a callable delegate with the same parameters.
 */
using Evritra.VantageService.Utilities;
using Evritra.RuntimeFullPathDllImport;
using MultimediaAddin.ContractHandlers.Dolby.CoreDolby;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MultimediaAddin.ContractHandlers.Dolby.DolbyAudio
{
    class MethodTemplate
    {
        /// <summary>
        /// The template marshals its string parameters as UTF-16, while the other templates keep
        /// the default marshaling.
        /// </summary>
        [DllImport("JustTemplate.dll", CharSet = CharSet.Unicode)]
        public static extern void RunCustomMonitor(IntPtr hwnd, IntPtr hinstance, string cwAudPath, string cwRegPath);

        [DllImport("JustTemplate.dll")]
        public static extern void CallbackRegistry(CallbackDelegateOptimization callback, CallbackDelegateDeviceChange callback2);

        [DllImport("JustTemplate.dll")]
        public static extern void GetEndpoint(StringBuilder endpoint);

        [DllImport("JustTemplate.dll")]
        public static extern int LaunchUWP(int sku);
    }

    class AutoOptimization
    {
        private static string MonitorEventPath()
        {
            return DolbyRuntimeDefs.AssemblyDir + "\\EventMonitor.dll";
        }

        /// <summary>
        /// Static initializers run in textual order, so this path must stay declared above the
        /// delegate fields that read it. If it were moved below them, they would receive null.
        /// </summary>
        private static string monitorEventPath = MonitorEventPath();
        public static RunCustomMonitorDelegate RunCustomMonitor = RuntimeFullPathDllImport<RunCustomMonitorDelegate>.CreatePInvokeMethod(monitorEventPath, MethodTemplate.RunCustomMonitor);
        public delegate void RunCustomMonitorDelegate(IntPtr hwnd, IntPtr hinstance, string cwAudPath, string cwRegPath);

        public static CallbackRegistryDelegate CallbackRegistry = RuntimeFullPathDllImport<CallbackRegistryDelegate>.CreatePInvokeMethod(monitorEventPath, MethodTemplate.CallbackRegistry);
        public delegate void CallbackRegistryDelegate(CallbackDelegateOptimization callback, CallbackDelegateDeviceChange callback2);
        public static GetEndpointDelegate GetEndpoint = RuntimeFullPathDllImport<GetEndpointDelegate>.CreatePInvokeMethod(monitorEventPath, MethodTemplate.GetEndpoint);

        public delegate void GetEndpointDelegate(StringBuilder endpoint);


        public static LaunchUWPDelegate LaunchUWP = RuntimeFullPathDllImport<LaunchUWPDelegate>.CreatePInvokeMethod(monitorEventPath, MethodTemplate.LaunchUWP);
        public delegate int LaunchUWPDelegate(int sku);
    
    }
}
