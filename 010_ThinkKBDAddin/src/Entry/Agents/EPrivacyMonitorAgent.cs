/*
 * Exposes three functions of the native eprivacymonitor library to start, stop and query a
 * monitor. The library is loaded from the assembly's own directory. Access goes through a lazily
 * created shared instance.
 */
using System;
using System.Runtime.InteropServices;


namespace ThinkKBDAddin.Entry.Agents
{
    class EPrivacyMonitorAgent
    {
        /// <summary>
        /// volatile keeps the double-checked lock in Instance from handing another thread a
        /// reference before construction is visible.
        /// </summary>
        private static volatile EPrivacyMonitorAgent instance;
        private static object syncRoot = new Object();

        public static EPrivacyMonitorAgent Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new EPrivacyMonitorAgent();
                    }
                }

                return instance;
            }
        }

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("eprivacymonitor")]
        public static extern bool StartEPrivacyMonitor();

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("eprivacymonitor")]
        public static extern bool EndEPrivacyMonitor();

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("eprivacymonitor")]
        public static extern bool IsEPrivacyMonitorRunning();

        /// <summary>
        /// The constructor is public, so instances besides Instance can exist; all of them call the
        /// same static native functions.
        /// </summary>
        public EPrivacyMonitorAgent()
        {

        }


        public bool StartMonitor()
        {
            return StartEPrivacyMonitor();
        }


        public bool EndMonitor()
        {
            return EndEPrivacyMonitor();
        }

        public bool IsMonitorRunning()
        {
            return IsEPrivacyMonitorRunning();
        }
    }
}
