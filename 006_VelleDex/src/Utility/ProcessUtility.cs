using VelleDex.ContractHandlers;
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace VelleDex.Utility
{
    /// <summary>
    /// The enumeration helpers never throw. Failures are logged or skipped, and callers get false
    /// or a partial list.
    /// </summary>
    internal class ProcessUtility
    {
        /// <summary>
        /// Check if the process is running based on the processName.
        /// </summary>
        public static bool IsProcessExists(string processName)
        {
            try
            {
                if (string.IsNullOrEmpty(processName))
                {
                    return false;
                }

                // Remove the “.exe” suffix
                string cleanProcessName = processName.Replace(".exe", "");

                // Obtain the process list
                Process[] processes = Process.GetProcessesByName(cleanProcessName);

                // Determine whether the process exists
                return processes.Length > 0;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Failed to check the process：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gets a list of all currently running process names (with a timeout mechanism).
        /// </summary>
        public static List<string> GetRunningProcessExeNames()
        {
            // Case-insensitive set, so "App.exe" and "app.exe" from different processes are
            // reported once.
            HashSet<string> exeNamesSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // First, obtain the list of all PIDs
                var pidList = Process.GetProcesses().Select(p => p.Id).ToArray();

                foreach (int pid in pidList)
                {
                    string exeName = null;

                    // Each PID gets its own 50 ms budget. A slow process is skipped instead of
                    // stalling the whole scan.
                    using (var cts = new CancellationTokenSource(50))
                    {
                        try
                        {
                            // A task was created to attempt access to the process.
                            var task = System.Threading.Tasks.Task.Run(() =>
                            {
                                try
                                {
                                    using (var proc = Process.GetProcessById(pid))
                                    {
                                        if (!string.IsNullOrEmpty(proc.ProcessName))
                                        {
                                            // ProcessName has no extension, so ".exe" is appended.
                                            // MainModule is only used when ProcessName is empty.
                                            exeName = proc.ProcessName + ".exe";
                                        }
                                        else if (proc.MainModule != null)
                                        {
                                            exeName = proc.MainModule.ModuleName;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }, cts.Token);

                            // On timeout the wait is cancelled but the task keeps running in the
                            // background. Its later write to exeName goes to a captured variable
                            // that is no longer read.
                            task.Wait(cts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            // Timeout skipped
                            continue;
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }

                    // Names not ending in ".exe" are dropped, which can happen when a module name
                    // is used.
                    if (!string.IsNullOrEmpty(exeName) && exeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        exeNamesSet.Add(exeName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("An exception occurred while obtaining the process list：" + ex.Message);
            }

            // The order of the result follows the HashSet and is not sorted.
            return exeNamesSet.ToList();
        }


        /// <summary>
        /// Retrieve a list of all currently running processes with detailed information (with a timeout mechanism).
        /// </summary>
        public static List<AppInformation> GetRunningProcessInformation()
        {
            // Unlike GetRunningProcessExeNames, a process that times out is still listed using its
            // basic fields.
            List<AppInformation> appInfo = new List<AppInformation>();

            try
            {
                var processes = Process.GetProcesses();

                // Enumerate processes and apply a timeout mechanism to each process.
                foreach (var process in processes)
                {
                    string processId = null;
                    string appName = null;
                    string appExeName = null;

                    // Create a cancellation token, setting the timeout to 50 milliseconds.
                    using (var cts = new CancellationTokenSource(50))
                    {
                        try
                        {
                            // Wrap the exception operation in a task and set a timeout.
                            var task = System.Threading.Tasks.Task.Run(() =>
                            {
                                try
                                {
                                    // The PID is set first so that the catch below and the
                                    // emptiness check after the wait have it even if MainModule
                                    // access throws.
                                    processId = process.Id.ToString();

                                    // Try to obtain the process executable file name; this operation may be time-consuming.
                                    if (!string.IsNullOrEmpty(process.ProcessName))
                                    {
                                        appExeName = process.ProcessName + ".exe";
                                    }
                                    else if (process.MainModule != null)
                                    {
                                        appExeName = process.MainModule.ModuleName;
                                    }

                                    // Attempt to obtain file details
                                    if (process.MainModule != null)
                                    {
                                        // The display name is the file name without its extension.
                                        // "C:\\x\\Foo.exe" gives "Foo".
                                        appName = GetApplicationNameFromPath(process.MainModule.FileName);
                                    }

                                    // If the application name cannot be obtained, use the process name.
                                    if (string.IsNullOrEmpty(appName))
                                    {
                                        appName = process.ProcessName;
                                    }
                                }
                                catch (Exception)
                                {
                                    // If the retrieval fails, set the basic information first.
                                    if (string.IsNullOrEmpty(processId))
                                    {
                                        processId = process.Id.ToString();
                                    }
                                    if (string.IsNullOrEmpty(appExeName))
                                    {
                                        // ProcessName can itself throw if the process has exited.
                                        // The exception escapes the task, and the process is then
                                        // skipped by the outer catch.
                                        appExeName = process.ProcessName + ".exe";
                                    }
                                    if (string.IsNullOrEmpty(appName))
                                    {
                                        appName = process.ProcessName;
                                    }
                                }
                            }, cts.Token);

                            // Waiting for the task to complete or timeout
                            task.Wait(cts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            // This process has timed out and basic information has been set.

                            // Ensure basic information is present
                            processId = process.Id.ToString();
                            // These values overwrite whatever the timed-out task had written. The
                            // task may still write to the same captured locals afterwards.
                            appExeName = process.ProcessName + ".exe";
                            appName = process.ProcessName;
                        }
                        catch (Exception)
                        {
                            // If an exception occurs, skip the process and continue processing the next one.
                            continue;
                        }
                    }

                    // Ensure that only valid process information is added.
                    if (!string.IsNullOrEmpty(processId) && !string.IsNullOrEmpty(appExeName))
                    {
                        AppInformation appInformation = new AppInformation
                        {
                            ProcessId = processId,
                            AppExeName = appExeName,
                            AppName = appName ?? process.ProcessName
                        };
                        appInfo.Add(appInformation);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("An exception occurred while obtaining detailed process information：" + ex.Message);
            }

            return appInfo;
        }

        /// <summary>
        /// Gets the application name from the file path.
        /// </summary>
        private static string GetApplicationNameFromPath(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    return null;
                }

                // Extract the file name without the extension
                string fileName = System.IO.Path.GetFileNameWithoutExtension(filePath);

                return fileName;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
