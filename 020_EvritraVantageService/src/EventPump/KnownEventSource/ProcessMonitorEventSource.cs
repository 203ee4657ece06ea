using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    /// <summary>
    /// Fires ProcessMonitorEvent when processes start or end on this machine (the set of running processes is
    /// compared every few seconds).
    /// </summary>
    internal class ProcessMonitorEventSource : IKnownEventSource
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

        private static readonly Lazy<ProcessMonitorEventSource> InstanceLazy =
            new Lazy<ProcessMonitorEventSource>(() => new ProcessMonitorEventSource());

        private Timer _timer;

        private HashSet<int> _running = new HashSet<int>();

        public static ProcessMonitorEventSource Instance => InstanceLazy.Value;

        public void Start()
        {
            _running = RunningProcesses();
            _timer = new Timer(_ => Compare(), null, Interval, Interval);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private static HashSet<int> RunningProcesses()
        {
            var processes = Process.GetProcesses();
            var ids = new HashSet<int>(processes.Select(p => p.Id));
            foreach (var process in processes)
            {
                process.Dispose();
            }

            return ids;
        }

        private void Compare()
        {
            var now = RunningProcesses();
            if (!now.SetEquals(_running))
            {
                _running = now;
                EventPump.Instance.FireEvent(new Event { Name = "ProcessMonitorEvent", EventArgs = new ProcessMonitorEventArgs().ToJson() });
            }
        }
    }
}
