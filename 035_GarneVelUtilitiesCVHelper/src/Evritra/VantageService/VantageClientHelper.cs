/*
 * Tracks which allowed client processes are running and raises events when one connects or all
 * have gone. A process counts as a client only if its package family name is in AppIds. Scans at
 * startup and on every exit also require its executable name to be in ExeNames. Both paths go
 * through AddClient, which stores the Process under Locker and hooks its Exited event.
 * RemoveClient and real exits both end in OnProcessExit, which rescans, drops the process and
 * raises AllClientsQuit once the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Evritra.VantageService
{
    using System.Runtime.InteropServices;
    using Evritra.VantageService.Utilities.LogUtil;
    using Evritra.VantageService.Utilities.WinRTHelper;

    public static class VantageClientHelper
    {
        /// <summary>
        /// Guarded by Locker. Holds at most one entry per pid because AddClient checks for an
        /// existing Id first.
        /// </summary>
        private static readonly List<Process> ConnectedClients;

        private static readonly object Locker;

        private static readonly HashSet<string> AppIds;

        private static readonly HashSet<string> ExeNames;

        static VantageClientHelper()
        {
            ConnectedClients = new List<Process>();
            Locker = new object();
            AppIds = new HashSet<string>() { "E046963F.EvritraCompanion_k1h2ywk1493x8", "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8" };
            // Compared against the lowercased process name, so matching ignores case.
            ExeNames = new HashSet<string>() { "garnevel", "commercialvantage" };
            // Runs once, on first use of the class. No handler can be attached yet, so clients
            // found here never raise NewClientConnected.
            FindUwpProcesses();
        }

        public static event EventHandler AllClientsQuit;

        public static event EventHandler NewClientConnected;

        public static void AddConnectedClient(uint pid)
        {
            var packageName = WinRtUtil.GetPackageFamilyName(pid);
            // A process that has no package name, or whose package is not listed, is ignored
            // without logging.
            if (packageName == null || !AppIds.Contains(packageName))
            {
                return;
            }

            AddClient(pid);
        }

        public static void AddClient(uint pid)
        {
            lock (Locker)
            {
                // A pid that is already tracked returns without raising NewClientConnected again.
                if (ConnectedClients.Any(o => o.Id == pid))
                {
                    return;
                }

                try
                {
                    var proc = Process.GetProcessById((int)pid);
                    // Without this the Exited handler would never fire.
                    proc.EnableRaisingEvents = true;
                    proc.Exited += OnProcessExit;
                    ConnectedClients.Add(proc);
                    // Handlers run while Locker is still held.
                    NewClientConnected?.Invoke(null, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex.Message);
                }
            }
        }

        public static void RemoveClient(uint pid)
        {
            try
            {
                Process target;
                lock (Locker)
                {
                    // First throws if the pid is not tracked; the catch below then only logs a
                    // warning.
                    target = ConnectedClients.First(it => it.Id == pid);
                }

                OnProcessExit(target, null);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }
        }

        public static bool AllClientsExited()
        {
            lock (Locker)
            {
                return ConnectedClients.Count == 0;
            }
        }

        [DllImport("User32", EntryPoint = "GetGuiResources")]
        private static extern int GetGuiResources(IntPtr hProcess, int uiFlags);

        private static void FindUwpProcesses()
        {
            try
            {
                var processes = Process.GetProcesses();
                foreach (var process in processes)
                {
                    if (ExeNames.Contains(process.ProcessName.ToLowerInvariant()))
                    {
                        var packageName = WinRtUtil.GetPackageFamilyName((uint)process.Id);
                        if (packageName != null && AppIds.Contains(packageName))
                        {
                            AddConnectedClient((uint)process.Id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }
        }

        private static void OnProcessExit(object sender, object e)
        {
            // Rescanning first picks up any allowed client that started meanwhile. For example, if
            // two clients are tracked and one exits, one entry remains and AllClientsQuit is not
            // raised.
            FindUwpProcesses();
            lock (Locker)
            {
                ConnectedClients.Remove((Process)sender);
                Logger.Trace($"{((Process)sender).Id} exits,connected count:{ConnectedClients.Count}");
            }

            // Checked under a separate lock after removal, so a client added in between keeps the
            // event from firing.
            if (AllClientsExited())
            {
                AllClientsQuit?.Invoke(null, null);
            }
        }
    }
}
