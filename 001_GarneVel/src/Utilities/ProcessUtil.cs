/*
 * Provides process helpers for the app. A non-elevated process is launched either through
 * ProcessLauncher when running as SYSTEM, or by making the desktop shell's process the parent of
 * the new process. Other helpers find the app's WebView2 processes by their user-data folder, and
 * optionally the service processes, then return these lists for kill, priority and
 * power-throttling calls. The admin check, the kill of one launcher process owned by the current
 * user, and the WMI owner lookup behind that kill round it out. Most failures are logged and
 * swallowed; CreateDeElevateProcess is the exception, since it throws when CreateProcess fails.
 */
using GarneVel.Utilities;
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Vanara.PInvoke;
using Evritra.VantageService.Utilities.Impersonate;

namespace Utilities
{
    public class ProcessUtil
    {
        /// <summary>
        /// 创建非提升的进程，如果当前没有提升，即进程本身是深入的，使用当前进程创建深入的进程，否则创建提升进程的子进程
        /// </summary>
        /// <param name="app">执行文件</param>
        /// <param name="args">命令行参数</param>
        /// <param name="visible">窗口隐藏标志</param>
        public static Process CreateDeElevateProcess(string app, string args, bool visible = false)
        {
            // Under SYSTEM, launching goes through ProcessLauncher.LaunchUserProcess, and the
            // launcher is disposed as soon as it returns.
            if (ImpersonateHelper.IsSystem())
            {
                using (var launcher = new Evritra.VantageService.Utilities.ProcessUtil.ProcessLauncher())
                {
                    return launcher.LaunchUserProcess(app, args);
                }
            }

            // StartProcess
            // 要创建的进程，创建Shell窗口所在的用户下的进程

            // it will lead to the process exit safehandle exceptions on net desktop runtime 6.0.7, so "using" section is removed
            User32.GetWindowThreadProcessId(User32.GetShellWindow(), out var processId);
            // The shell window's owning process is opened so its handle can be given as the
            // parent. Windows then lets the child inherit that process's token, which gives the
            // child the shell user's non-elevated rights.
            Kernel32.SafeHPROCESS hParent = Kernel32.OpenProcess(new ACCESS_MASK(0x0080), false, processId);
            var info = Kernel32.STARTUPINFOEX.Default;
            SizeT lpSize = 0;
            // This is the two-call sizing pattern. The first call, made with no buffer, only
            // writes the needed size for one attribute into lpSize; the second call initializes
            // the buffer allocated from that size.
            Kernel32.InitializeProcThreadAttributeList(info.lpAttributeList, 1, 0, ref lpSize);
            info.lpAttributeList = Marshal.AllocHGlobal((int)lpSize);
            Kernel32.InitializeProcThreadAttributeList(info.lpAttributeList, 1, 0, ref lpSize);
            // The parent attribute expects a pointer to a handle, so the raw handle is copied into
            // its own unmanaged pointer-sized block.
            var ptr = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(ptr, hParent.DangerousGetHandle());
            Kernel32.UpdateProcThreadAttribute(info.lpAttributeList, 0, Kernel32.PROC_THREAD_ATTRIBUTE.PROC_THREAD_ATTRIBUTE_PARENT_PROCESS, ptr, IntPtr.Size);

            var commandBuilder = new StringBuilder();
            // The application name is passed as null, so the executable comes from the first
            // token. For example, app C:\Tools\a.exe with args -q yields "C:\Tools\a.exe" -q.
            commandBuilder.Append($"\"{app}\" ");
            commandBuilder.Append(args);

            var flags = Kernel32.CREATE_PROCESS.EXTENDED_STARTUPINFO_PRESENT;

            // EXTENDED_STARTUPINFO_PRESENT is needed for the attribute list to be read. A visible
            // process gets a new console; otherwise it is created with no window.
            flags |= visible ? Kernel32.CREATE_PROCESS.CREATE_NEW_CONSOLE : Kernel32.CREATE_PROCESS.CREATE_NO_WINDOW;

            var success = Kernel32.CreateProcess(null, commandBuilder, null, null, false, flags, null, null, ref info, out var pInfo);
            // A failed CreateProcess is turned into an exception carrying the formatted system
            // message from GetLastError.
            if (!success)
            {
                var returnCode = Kernel32.GetLastError();
                returnCode.ThrowIfFailed(returnCode.FormatMessage());
            }

            // The attribute list is deleted before its memory is freed. Closing the thread,
            // process and parent handles does not affect the running child.
            Kernel32.DeleteProcThreadAttributeList(info.lpAttributeList);
            Marshal.FreeHGlobal(info.lpAttributeList);
            Marshal.FreeHGlobal(ptr);
            pInfo.hThread.Close();
            pInfo.hProcess.Close();
            hParent.Close();

            // The child is looked up again by its id; if it has already exited, GetProcessById
            // throws ArgumentException.
            return Process.GetProcessById((int)pInfo.dwProcessId);
        }

        /// <summary>
        /// Returns a list of vantage WebView2 processes according to --user-data-dir=""
        /// </summary>
        public static List<Process> GetVantageWebView2Processes()
        {
            var wv2Processes = new List<Process>();
            try
            {
                string VantageUserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).ToString(), @"Evritra\baiying\UDF\");
                foreach (var item in Process.GetProcessesByName("msedgewebview2").ToList())
                {
                    var commandLine = item.GetCommandLine();
                    // The search includes the opening quote of the switch value and ignores case,
                    // so an unquoted path in the command line does not match.
                    if (!string.IsNullOrWhiteSpace(commandLine) && commandLine.IndexOf("--user-data-dir=\"" + VantageUserDataFolder, StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        wv2Processes.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while GetVantageWebView2Processes. ErrMsg: " + ex.Message);
            }
            return wv2Processes;
        }

        /// <summary>
        /// Kill all Vantage WebView2 processes.
        /// </summary>
        public static void KillVantageWv2Processes()
        {
            // Each kill has its own try, so one process that cannot be killed does not stop the
            // rest.
            foreach (var item in GetVantageWebView2Processes())
            {
                try
                {
                    item.Kill();
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Exception while kill process({item.Id}). ErrMsg: {ex.Message}");

                }
            }
        }

        /// <summary>
        /// Get current process and the Vantage WebView2 processes
        /// </summary>
        public static List<Process> GetVantageProcesses(bool includeVantageServiceProcesses = false)
        {
            // The current process is always first, followed by the WebView2 processes.
            var allProcess = new List<Process>() { Process.GetCurrentProcess() };
            allProcess.AddRange(GetVantageWebView2Processes());

            // Adds every process whose name matches the pattern below, or equals GarneVelService
            // exactly with case-sensitive comparison.
            if (includeVantageServiceProcesses)
            {
                //Get all PCM and service processes which LenonvoVantage-(*) and GarneVelService
                string Pattern = @"^GarneVel-\([A-Za-z]+\)$";
                // Matches names such as GarneVel-(Abc): letters only inside the
                // parentheses, anchored to the whole name.
                IEnumerable<Process> allProcess2 = Process.GetProcesses().Where(x => Regex.IsMatch(x.ProcessName, Pattern) || x.ProcessName == "GarneVelService");

                allProcess.AddRange(allProcess2);
            }

            return allProcess;
        }

        /// <summary>
        /// Set the priority of the processes
        /// </summary>
        public static void SetProcessPriority(List<Process> processes, ProcessPriorityClass priority)
        {
            // One try covers the whole loop, so the first process that rejects the change stops
            // the processes after it from being changed.
            try
            {
                foreach (var process in processes)
                {
                    process.PriorityClass = priority;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while SetVantageShellProcessPriority. ErrMsg: " + ex.Message);
            }
        }

        /// <summary>
        /// Set process throttle control
        /// </summary>
        public static void SetProcessPowerThrottling(List<Process> processes, bool flag)
        {
            // The state is marshaled once into a single unmanaged buffer shared by all processes.
            // With flag true, execution-speed throttling is turned on and the priority set to
            // idle; with false, the control bit stays set but the state is cleared, which turns
            // throttling off, and the priority is set back to normal.
            try
            {
                var power_throttling_state = new Kernel32.PROCESS_POWER_THROTTLING_STATE
                {
                    Version = 1,
                    ControlMask = Kernel32.PROCESS_POWER_THROTTLING_MASK.PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
                    StateMask = flag ? Kernel32.PROCESS_POWER_THROTTLING_MASK.PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0
                };
                var Size = Marshal.SizeOf(power_throttling_state);
                var ptr = Marshal.AllocHGlobal(Size);
                Marshal.StructureToPtr(power_throttling_state, ptr, false);

                foreach (var process in processes)
                {
                    // If SetProcessInformation fails for a process, the error code is logged and
                    // that process's priority class is left unchanged.
                    if (!Kernel32.SetProcessInformation(process.Handle, Kernel32.PROCESS_INFORMATION_CLASS.ProcessPowerThrottling, ptr, (uint)Size))
                    {
                        LogUtil.Logger.Error($"Failed to SetProcessInformation. ErrCode: {Kernel32.GetLastError()}");
                    }
                    else
                    {
                        Kernel32.SetPriorityClass(process.Handle, flag ? Kernel32.CREATE_PROCESS.IDLE_PRIORITY_CLASS : Kernel32.CREATE_PROCESS.NORMAL_PRIORITY_CLASS);
                    }

                }
                Marshal.FreeHGlobal(ptr);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while SetVantageShellProcessPowerThrottling. ErrMsg: " + ex.Message);
            }
        }

        /// <summary>
        /// Check the current process has administror privilege.
        /// </summary>
        public static bool CheckIfAdmin()
        {
            // Checks the current token only; under UAC, a non-elevated administrator reports
            // false.
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static void KillElbeVoLauncher()
        {
            // Kills at most one process: the first ElbeVoLauncher owned by the current user that
            // is killed without error. A failed kill moves on to the next candidate.
            var processes = Process.GetProcessesByName("ElbeVoLauncher");
            if (processes.Any())
            {
                foreach (var process in processes)
                {
                    string owner = GetProcessOwner(process.Id);
                    string currentUser = WindowsIdentity.GetCurrent().Name;

                    // Only result the owner is the current Windows user
                    if (!string.IsNullOrEmpty(owner) &&
                        string.Equals(owner, currentUser, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            process.Kill();
                            LogUtil.Logger.Info("ElbeVoLanucher process killed successfully.");
                        }
                        catch (Exception ex)
                        {
                            LogUtil.Logger.Warn("Kill ElbeVoLanucher failed: " + ex.Message);
                            continue;
                        }
                        break; // <- Only first process
                    }
                }
            }
        }

        public static string GetProcessOwner(int pid)
        {
            try
            {
                using (var scope = new System.Management.ManagementObjectSearcher(
                    $"SELECT * FROM Win32_Process WHERE ProcessId = {pid}"))
                {
                    foreach (System.Management.ManagementObject obj in scope.Get())
                    {
                        try
                        {
                            // ref: https://learn.microsoft.com/zh-cn/windows/win32/cimwin32prov/getowner-method-in-class-win32-process
                            var outParams = new object[2];
                            // InvokeMethod fills the two-element array with the out values in
                            // order: user name first, then domain.
                            var methodResult = obj.InvokeMethod("GetOwner", outParams);
                            if (methodResult is uint retVal)
                            {
                                // WIN32 API return value === 0 means success
                                if (retVal == 0)
                                {
                                    string username = outParams[0] as string;
                                    string domain = outParams[1] as string;

                                    if (!string.IsNullOrEmpty(username))
                                    {
                                        return string.IsNullOrEmpty(domain) ? username : domain + "\\" + username;
                                    }
                                }
                            }
                        }
                        catch (System.Management.ManagementException ex)
                        {
                            LogUtil.Logger.Warn("WMI GetOwner failed: " + ex.Message);
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                LogUtil.Logger.Warn("Access denied getting process owner: " + ex.Message);
            }
            catch (System.Management.ManagementException ex)
            {
                LogUtil.Logger.Warn("ManagementException getting process owner: " + ex.Message);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Unexpected error getting process owner: " + ex.Message);
            }
            return null;
        }
    }
}
