/*
 * Wraps a native performance-monitor library behind a lazily initialized static API. CaculateSpeed
 * takes a lock, initializes the native side with the given instance name on first use, then
 * returns the native total speed. UnInitMonitor releases the native side under the same lock and
 * clears the flag. The next CaculateSpeed then initializes again.
 */
using QUAVAREN.WMD.Logger;
using System;
using System.Runtime.InteropServices;

namespace QUAVAREN.WMD.SRV.wmgsrv
{
    public class NetworkMonitor
    {

        [DllImport("quavaren.permon.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public extern static void Init([MarshalAs(UnmanagedType.LPWStr)] string pInstanceName);

        [DllImport("quavaren.permon.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public extern static double GetSpeedTotal();

        [DllImport("quavaren.permon.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public extern static void UnInit();

        /// <summary>
        /// Set only after Init returns without throwing, so a failed initialization is retried on
        /// the next CaculateSpeed.
        /// </summary>
        private static bool m_IsInited = false;

        readonly static object m_lock = new object();

        public static void InitMonitor(string instancename)
        {
            try
            {
                Log.LogInfo("WifiOperator", "InitMonitor");
                Init(instancename);
                m_IsInited = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void UnInitMonitor()
        {
            lock (m_lock)
            {
                UnInit();
                Log.LogInfo("WifiOperator", "UnInitMonitor");
                m_IsInited = false;
            }        
        }

        public static double CaculateSpeed(string instancename)
        {
            lock (m_lock)
            {
                // The instance name is used only when initializing. While already initialized, a
                // call with a different name still reads the instance set up first.
                if (!m_IsInited)
                {
                    InitMonitor(instancename);
                }
                return GetSpeedTotal();
            }          
        }
    }
}
