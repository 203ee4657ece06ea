/*
 * Tracks running client processes in a list of Process objects guarded by Locker. The static
 * constructor seeds the list with running processes named in ExeNames that have a package family
 * name. AddClient subscribes to Exited and raises NewClientConnected. A process exit, or
 * RemoveClient, goes through OnProcessExit, which unsubscribes, removes and disposes the Process,
 * then raises AllClientsQuit when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.WinRTHelper;

namespace GarneVel.ConfigService
{
    public static class VantageClientHelper
    {
        private static readonly List<Process> ConnectedClients;
        private static readonly object Locker;
        private static readonly HashSet<string> ExeNames;

        static VantageClientHelper()
        {
            ConnectedClients = new List<Process>();
            Locker = new object();
            ExeNames = new HashSet<string>
            {
                "garnevel",
                "commercialvantage"
            };
            try
            {
                // Each Process from the name search is disposed straight away; AddClient opens its
                // own Process object by id to keep.
                foreach (var process in ExeNames.SelectMany(Process.GetProcessesByName))
                {
                    using (process){ AddConnectedClient((uint) process.Id); }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        public static void AddConnectedClient(uint pid)
        {
            // Only packaged processes pass, that is, those with a non-null package family name.
            if (WinRtUtil.GetPackageFamilyName(pid) == null)
                return;
            AddClient(pid, true);
        }

        public static void AddClient(uint pid, bool isUwp = false)
        {
            lock (Locker)
            {
                // A pid already tracked is ignored, so repeated adds cause no duplicate entries or
                // handlers.
                if (ConnectedClients.Any(o => o.Id == pid)) return;
                try
                {
                    var process = Process.GetProcessById((int) pid);
                    // For packaged callers the name must also match ExeNames, compared in lower
                    // case; AddClient called directly with isUwp false accepts any process.
                    if (isUwp && !ExeNames.Contains(process.ProcessName.ToLowerInvariant()))
                    {
                        process.Dispose();
                        return;
                    }
                    process.EnableRaisingEvents = true;
                    process.Exited += OnProcessExit;
                    ConnectedClients.Add(process);
                    // Raised while Locker is held, so handlers run inside the lock.
                    NewClientConnected?.Invoke(null, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn(ex.Message);
                }
            }
        }

        public static void RemoveClient(uint pid)
        {
            try
            {
                Process process;
                lock (Locker)
                {
                    // First throws if the pid is not tracked; that exception is caught and only
                    // logged.
                    process = ConnectedClients.First(it => it.Id == pid);
                }
                // Goes through the same path as a real exit, so the Process is disposed and
                // AllClientsQuit may fire.
                OnProcessExit(process, null);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        public static bool AllClientsExited()
        {
            lock (Locker)
            {
                return ConnectedClients.Count == 0;
            }
        }
        private static void OnProcessExit(object sender, object e)
        {
            try
            {
                lock (Locker)
                {
                    // The Process is disposed here, so the list never keeps a disposed entry.
                    using (var process = (Process) sender)
                    {
                        process.Exited -= OnProcessExit;
                        ConnectedClients.Remove(process);
                        LogUtil.Logger.Trace($"{process.Id} exits,connected count:{ConnectedClients.Count}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }

            // Checked outside the lock and after any error above, so every exit that leaves the
            // list empty raises AllClientsQuit again.
            if (AllClientsExited())
            {
                AllClientsQuit?.Invoke(null, null);
            }
        }

        public static event EventHandler AllClientsQuit;
        public static event EventHandler NewClientConnected;
    }
}
