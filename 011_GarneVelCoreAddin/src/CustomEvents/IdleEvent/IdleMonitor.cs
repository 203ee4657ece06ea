using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities.LogUtil;
using GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent;

namespace GarneVel.CoreAddin.CustomEvents.IdleEvent
{
    /// <summary>
    /// The client processes of the BLE monitor that told the addin they go idle (NotifyIdle): once none of them
    /// runs any more, the BLE devices they monitored are released. Subscribe starts the check (every 5 seconds).
    /// </summary>
    public static class IdleMonitor
    {
        private static readonly HashSet<int> Watched = new HashSet<int>();
        private static Timer _timer;

        public static void Subscribe()
        {
            _timer ??= new Timer(_ => Check(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        public static void Watch(int processId)
        {
            lock (Watched)
            {
                Watched.Add(processId);
            }

            Check();
        }

        private static void Check()
        {
            lock (Watched)
            {
                if (Watched.Count == 0)
                {
                    return;
                }

                Watched.RemoveWhere(pid => !IsRunning(pid));
                if (Watched.Count == 0)
                {
                    Logger.Info("BLE monitor clients have exited; releasing their devices.");
                    BleDevicesManager.Instance.Release(null);
                }
            }
        }

        private static bool IsRunning(int pid)
        {
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
