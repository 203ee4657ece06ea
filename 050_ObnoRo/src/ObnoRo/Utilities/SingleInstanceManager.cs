/*
 * Detects and handles other running copies of the host executable by scanning the processes that
 * share the host's process name. Each scan gets the expected executable path and process name from
 * PathUtil. It then matches candidates by session id, main module file path and process id, so a
 * process counts only if it runs the same file and is not the current process. Start reports
 * whether this process is the first copy in its session, and ShowFirstInstance broadcasts a
 * registered window message. StopExistInstances kills the other copies in the same session, and
 * IsStillRunningInOtherSession looks for copies in other sessions.
 */
using System;
using System.Diagnostics;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;
using WidgetShared.Utilities;



namespace ObnoRo.Utilities
{
    // Define a SingleInstanceMannager Class
    public class SingleInstanceManager
    {
        /// <summary>
        /// Message id returned by NativeMethod.RegisterWindowMessage for a name built from a fixed
        /// prefix and ProgramInfo.AssemblyGuid. It is computed once, when the class is first used,
        /// and the sender and the receiver compare against this same value.
        /// </summary>
        public static readonly int WM_SHOWFIRSTINSTANCE = NativeMethod.RegisterWindowMessage("WM_SHOWFIRSTINSTANCE|{0}", ProgramInfo.AssemblyGuid);

        /// <summary>
        /// single instance
        /// </summary>
        public static bool Start()
        {
            // Returns true only when IsAlreadyRunning finds no other live copy of the same
            // executable in the current session. A failed scan also returns true, because
            // IsAlreadyRunning falls back to false.
            return !IsAlreadyRunning();
        }

        /// <summary>
        /// single instance
        /// </summary>
        public static int ShowFirstInstance()
        {
            LogUtil.Logger.Info($"-=-=-=-=Send the HWND_BROADCAST message: {WM_SHOWFIRSTINSTANCE}");
            // The handle 0xffff is HWND_BROADCAST, so every top-level window gets the registered
            // message. SendNotifyMessage does not wait for receivers, so the result only tells
            // whether the post was accepted.
            int result = NativeMethod.SendNotifyMessage((IntPtr)0xffff, (uint)WM_SHOWFIRSTINSTANCE, 0, 0);
            LogUtil.Logger.Info($"-=-=-=-=Send the HWND_BROADCAST message: {WM_SHOWFIRSTINSTANCE}, Result: {result}");

            return result;
        }

        public static void Stop()
        {
        }

        /// <summary>
        /// StopExistInstances
        /// </summary>
        public static void StopExistInstances()
        {
            string path = PathUtil.GetWidgetHostExePath();
            string name = PathUtil.GetHostName();
            try
            {
                Process current = Process.GetCurrentProcess();
                // Matching by name alone is not enough, because any executable with the same file
                // name would match. The loop below also requires the same session and the same
                // main module path.
                Process[] processesByName = Process.GetProcessesByName(name);
                LogUtil.Logger.Info($"process length: {processesByName.Length}");
                foreach (Process theproc in processesByName)
                {
                    // Each process has its own try. Reading MainModule or SessionId of another
                    // process can throw, and such a process is then logged and skipped while the
                    // loop goes on.
                    try
                    {
                        LogUtil.Logger.Info($"Process ID: {theproc.Id}, Process Name: {theproc.ProcessName}");
                        if (current.SessionId == theproc.SessionId)
                        {
                            if (path == theproc.MainModule?.FileName)
                            {
                                // HasExited and the id check are tested last. A process that ended
                                // during the scan is not killed, and the current process never
                                // kills itself.
                                if (!theproc.HasExited && theproc.Id != current.Id)
                                {
                                    LogUtil.Logger.Info($"find exist instance, kill it. Process ID: {theproc.Id}, Process Name: {theproc.ProcessName}, Path:{theproc.MainModule?.FileName}");
                                    theproc.Kill();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error("check process exception occurs." + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Stop exist Instances exception occurs." + ex.Message);
            }            
        }

        /// <summary>
        /// Returns true when a live process with the same executable path runs in a different
        /// session than this one. It also returns true when a candidate cannot be inspected because
        /// access is denied. Any other error skips that process, and a failed enumeration returns
        /// false.
        /// </summary>
        public static bool IsStillRunningInOtherSession()
        {
            string output = PathUtil.GetWidgetHostExePath();
            string name = PathUtil.GetHostName();
            try
            {
                Process current = Process.GetCurrentProcess();
                Process[] processesByName = Process.GetProcessesByName(name);
                LogUtil.Logger.Info($"process length: {processesByName.Length}");
                foreach (Process theproc in processesByName)
                {
                    try
                    {
                        // The current process is skipped before any property is read. Reading its
                        // own module can never count as another instance.
                        if (theproc.Id == current.Id)
                        {
                            continue;
                        }

                        LogUtil.Logger.Info($"Process ID: {theproc.Id}, Process Name: {theproc.ProcessName}");
                        if (current.SessionId != theproc.SessionId)
                        {
                            if (output == theproc.MainModule?.FileName)
                            {
                                if (!theproc.HasExited)
                                {
                                    LogUtil.Logger.Info($"find instance in Seesion {theproc.SessionId}. Process ID: {theproc.Id}, Process Name: {theproc.ProcessName}, Path:{theproc.MainModule?.FileName}");
                                    return true;
                                }
                            }
                        }
                    }
                    catch (System.ComponentModel.Win32Exception win32Ex) when (win32Ex.NativeErrorCode == 0x5)
                    {
                        // Native error 5 is access denied. This happens when a process belongs to
                        // another user, and such a process is counted as a running instance
                        // without checking its path or session.
                        LogUtil.Logger.Error("Access denied. there are an instance in other user");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error("check process exception occurs." + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("check if already running exception occurs." + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// is already running
        /// </summary>
        private static bool IsAlreadyRunning()
        {
            // Uses the same same-session, same-path and different-id match as StopExistInstances.
            // It returns true at the first live match and false when there is none or the scan
            // fails.
            string path = PathUtil.GetWidgetHostExePath();
            string name = PathUtil.GetHostName();
            try
            {
                Process current = Process.GetCurrentProcess();
                Process[] processesByName = Process.GetProcessesByName(name);
                LogUtil.Logger.Info($"process length: {processesByName.Length}");
                foreach (Process theproc in processesByName)
                {
                    try
                    {
                        LogUtil.Logger.Info($"Process ID: {theproc.Id}, Process Name: {theproc.ProcessName}");
                        if (current.SessionId == theproc.SessionId)
                        {
                            if (path == theproc.MainModule?.FileName)
                            {
                                if (!theproc.HasExited && theproc.Id != current.Id)
                                {
                                    LogUtil.Logger.Info($"find first instance. Process ID: {theproc.Id}, Process Name: {theproc.ProcessName}, Path:{theproc.MainModule?.FileName}");
                                    return true;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error("check process exception occurs." + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("check if already running exception occurs." + ex.Message);
            }
            return false;
        }
    }
}
