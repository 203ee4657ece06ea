/*
 * Static probes that each answer yes or no about one local prerequisite: a driver version number
 * in the registry, whether a named service can be opened through the service control manager,
 * whether a device path can be opened with CreateFile, and whether a plugin DLL exists on disk. No
 * probe keeps any state. On the normal path, the registry, service and device probes close what
 * they opened before they return.
 */
using Evritra.VantageService.Utilities;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;


namespace AlraNix.Util
{
    public class CapabilityCheck
    {
        public static bool IsITSDriverVersionOK()
        {
            var rkITSService = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\LITSSVC\\LNBITS\\IC");
            if (rkITSService == null)
            {
                LogUtil.Logger.Error("[IsITSDriverVersionOK] Open reg sub key is null.");
                return false;
            }


            // A missing Version value reads as 0, which fails the test. For example, 0x4FFF gives
            // false and 0x5000 gives true.
            int driverVersion = (int)rkITSService.GetValue("Version", 0);
            rkITSService.Close();
            const int desiredITSDriverVersion = 0x5000;
            return driverVersion >= desiredITSDriverVersion;
        }

        public static bool IsITSServerOK()
        {
            bool result = false;
            // Success needs only both handles to open; the service is not queried for its state. A
            // failed OpenSCManager also yields false.
            var hSCManager = NativeMethods.OpenSCManager(null, null, 0x0001);
            if (hSCManager != IntPtr.Zero)
            {
                // Find LITSSVC service
                var hService = NativeMethods.OpenService(hSCManager, "LITSSVC", 0x0001);
                if (hService != IntPtr.Zero)
                {
                    result = true;
                    NativeMethods.CloseServiceHandle(hService);
                }

                NativeMethods.CloseServiceHandle(hSCManager);
            }

            return result;
        }

        public static bool IsEMDriverOK()
        {
            IntPtr hDevice = NativeMethods.CreateFile(
                "\\\\.\\EnergyDrv",
                0xC0000000,
                3,
                0,
                2,
                128,
                0);

            // -1 is the invalid-handle value that CreateFile returns on failure. The last Win32
            // error is read straight away for the log, before any other call runs.
            if (hDevice == new IntPtr(-1))
            {
                LogUtil.Logger.Error("[Handle] EM Driver is not OK. Failed errorCode = " + Marshal.GetLastWin32Error());
                return false;
            }
            NativeMethods.CloseHandle(hDevice);
            return true;
        }

        public static bool IsIdeaNoteBookPluginOK()
        {
            const string idealNotebookPluginPath = @"Evritra\ImController\Plugins\IdeaNotebookPlugin\";
            string idealNotebookPluginX64Path = Path.Combine(Environment.ExpandEnvironmentVariables("%PROGRAMDATA%"), idealNotebookPluginPath, @"x64\IdeaNotebookPlugin.dll");
            string idealNotebookPluginX86Path = Path.Combine(Environment.ExpandEnvironmentVariables("%PROGRAMDATA%"), idealNotebookPluginPath, @"x86\IdeaNotebookPlugin.dll");

            {
                // The x86 path is checked first, and either file is enough; the method returns
                // false only when both are missing.
                bool x86Exist = File.Exists(idealNotebookPluginX86Path);

                if (x86Exist)
                {
                    return true;
                }

                bool x64Exist = File.Exists(idealNotebookPluginX64Path);

                if (x64Exist)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
