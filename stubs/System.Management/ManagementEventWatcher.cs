// Stand-in for WMI (System.Management): watches for events by polling the class's instances. An instance event
// (__InstanceCreationEvent, __InstanceDeletionEvent, __InstanceModificationEvent, __InstanceOperationEvent, with
// "TargetInstance ISA 'Class'") compares the instances at each WITHIN interval (default 1 s) and raises one event
// per instance come, gone or changed, with TargetInstance (and PreviousInstance for a change). Any other class is an
// event class of the device-state file: each instance added to it after Start is raised as an event.
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public class ManagementEventWatcher : IDisposable
    {
        private readonly object _sync = new object();
        private Timer _timer;
        private Wql _wql;
        private Dictionary<string, ManagementObject> _seen;
        private int _seenCount;
        private readonly EventQuery _query;

        public ManagementEventWatcher(EventQuery query)
        {
            _query = query;
        }

        public ManagementEventWatcher(ManagementScope scope, EventQuery query) : this(query)
        {
        }

        public event EventArrivedEventHandler EventArrived;

        private bool IsInstanceEvent => _wql.ClassName.StartsWith("__Instance", StringComparison.OrdinalIgnoreCase);

        public void Start()
        {
            lock (_sync)
            {
                if (_timer != null)
                    return;
                _wql = Wql.Parse(_query?.QueryString);
                if (IsInstanceEvent && _wql.TargetClass == null)
                    throw new ManagementException(ManagementStatus.InvalidQuery, "An instance event query needs TargetInstance ISA 'Class'");
                var instances = WmiRepository.GetInstances(_wql.TargetClass ?? _wql.ClassName);
                _seen = instances.ToDictionary(o => o.Path.Path, StringComparer.OrdinalIgnoreCase);
                _seenCount = instances.Count;
                var interval = _wql.Within ?? TimeSpan.FromSeconds(IsInstanceEvent ? 1 : 0.5);
                _timer = new Timer(_ => Poll(), null, interval, interval);
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose() => Stop();

        private void Poll()
        {
            var events = new List<ManagementBaseObject>();
            lock (_sync)
            {
                if (_timer == null)
                    return;
                List<ManagementObject> instances;
                try
                {
                    instances = WmiRepository.GetInstances(_wql.TargetClass ?? _wql.ClassName);
                }
                catch (Exception)
                {
                    return;
                }
                if (!IsInstanceEvent)
                {
                    events.AddRange(instances.Skip(_seenCount));
                    _seenCount = instances.Count;
                }
                else
                {
                    var now = instances.ToDictionary(o => o.Path.Path, StringComparer.OrdinalIgnoreCase);
                    foreach (var o in now.Values.Where(o => !_seen.ContainsKey(o.Path.Path)))
                        events.Add(InstanceEvent("__InstanceCreationEvent", o, null));
                    foreach (var o in _seen.Values.Where(o => !now.ContainsKey(o.Path.Path)))
                        events.Add(InstanceEvent("__InstanceDeletionEvent", o, null));
                    foreach (var o in now.Values.Where(o => _seen.TryGetValue(o.Path.Path, out var before) && !Same(before, o)))
                        events.Add(InstanceEvent("__InstanceModificationEvent", o, _seen[o.Path.Path]));
                    _seen = now;
                }
            }
            foreach (var e in events.Where(e => IsWatched(e) && _wql.Where(e)))
                EventArrived?.Invoke(this, new EventArrivedEventArgs(e));
        }

        private bool IsWatched(ManagementBaseObject e) =>
            !IsInstanceEvent || _wql.ClassName.Equals("__InstanceOperationEvent", StringComparison.OrdinalIgnoreCase)
            || _wql.ClassName.Equals(e.ClassName, StringComparison.OrdinalIgnoreCase);

        private static ManagementBaseObject InstanceEvent(string eventClass, ManagementObject target, ManagementObject previous)
        {
            var e = new ManagementBaseObject(eventClass);
            e.Values["TargetInstance"] = target;
            if (previous != null)
                e.Values["PreviousInstance"] = previous;
            e.Values["TIME_CREATED"] = (ulong)DateTime.UtcNow.ToFileTimeUtc();
            return e;
        }

        private static bool Same(ManagementObject a, ManagementObject b) =>
            a.Values.Count == b.Values.Count && a.Values.All(p => b.Values.TryGetValue(p.Key, out var v)
                && (p.Value is Array x && v is Array y ? x.Cast<object>().SequenceEqual(y.Cast<object>()) : Equals(p.Value, v)));
    }
}
