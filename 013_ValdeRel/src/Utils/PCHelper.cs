/*
 * Wraps process and system queries: finding or killing processes by exact name, launching a file
 * through the shell, checking connectivity and guessing whether the machine is ARM. Native calls
 * go through WindowsApiHelper, and outcomes are logged through LogUtil.Logger or
 * CommonHelper.MakePoint.
 */
using Evritra.VantageService.Utilities;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ValdeRel.Utils
{
    public class PCHelper
    {

        /// <summary>
        /// 是否运行百应客户端
        /// </summary>
        /// <returns></returns>
        public static bool IsRunningClient(string processName = "ElbeVo") { return Process.GetProcesses().FirstOrDefault(c => c.ProcessName == processName) != null; }

        /// <summary>
        /// 运行Shell执行程序
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="args">额外参数(可选)</param>
        /// <returns>执行成功返回true，否则返回false</returns>
        public static bool RunShellExecute(string fileName, string args = null)
        {
            // cbSize must hold the struct's marshalled size for ShellExecuteEx to accept it; nShow
            // 1 is the normal show command, and a null args passes no parameters.
            var info = new WindowsApiHelper.SHELLEXECUTEINFO()
            {
                lpParameters = args,
                cbSize = Marshal.SizeOf(typeof(WindowsApiHelper.SHELLEXECUTEINFO)),
                lpFile = fileName,
                nShow = 1
            };
            return WindowsApiHelper.ShellExecuteEx(ref info);
        }
        public static bool KillProcess(string processName)
        {
            // Matching is exact and case-sensitive on ProcessName, which carries no .exe
            // extension.
            var listExe = Process.GetProcesses().Where(c => c.ProcessName == processName).ToList();
            bool result = false;
            int pid = 0;
            foreach (var pro in listExe)
            {
                try
                {
                    pid = pro.Id;
                    pro.Kill();
                    LogUtil.Logger.Info($"kill process {processName} successed pid is {pid}");
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"kill process {processName} pid is {pid} error ,{ex.Message}");
                }
                // Set outside the try, so the result is true whenever at least one matching
                // process existed, whether or not its Kill succeeded; no match returns false.
                result = true;
            }
            return result;
        }

        public static bool IsNetworkAvailable()
        {
            try
            {
                int dwFlags = 0;
                // dwFlags receives connection-type flags that are not inspected; only the boolean
                // result is returned.
                var ret = WindowsApiHelper.InternetGetConnectedState(out dwFlags, 0);
                CommonHelper.MakePoint($"IsNetworkAvailable end result is {ret}");
                return ret;
            }
            catch (Exception)
            {
            }
            // Reached only when the native call throws, in which case the network is reported as
            // available.
            return true;
        }

        public static bool IsARM()
        {
            try
            {
                WindowsApiHelper.SystemInfo info = new WindowsApiHelper.SystemInfo();
                var type = info._processorArchitecture;
                switch (type)
                {
                    case 5: //PROCESSOR_ARCHITECTURE_ARM 
                    case 12: //PROCESSOR_ARCHITECTURE_ARM64
                    case 14: //PROCESSOR_ARCHITECTURE_ARM32_ON_WIN64
                        return true;
                    default:
                        break;
                }
                // Checked when the first test does not match; this is the architecture of the
                // running .NET process.
                var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;

                if (arch == System.Runtime.InteropServices.Architecture.Arm64 || arch == System.Runtime.InteropServices.Architecture.Arm)
                {
                    return true;
                }

                // 检测系统架构标识
                var env = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
                return env != null && env.ToUpper().Contains("ARM");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"IsARM error message is {ex.Message}");
            }
            // Reached only after an exception, so any failure reports non-ARM.
            return false;
        }
    }
}
