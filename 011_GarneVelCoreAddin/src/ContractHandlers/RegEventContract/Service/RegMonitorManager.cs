using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.CoreAddin.ContractHandlers.RegEventContract.Service
{
    /// <summary>
    /// Watches one registry key (one per key path and view) for the value names subscribed to; an empty value name
    /// stands for every value of the key. Each change of a watched value is fired as RegistryChangeEvent with the
    /// old and the new value, once for each form (casing) subscribers wrote the key path in, in that form. The key
    /// is read again every second while anything is subscribed.
    /// </summary>
    public class RegMonitorManager
    {
        private static readonly ConcurrentDictionary<string, RegMonitorManager> Monitors =
            new ConcurrentDictionary<string, RegMonitorManager>(StringComparer.OrdinalIgnoreCase);

        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        private readonly string _keyPath;
        private readonly bool _is32;
        private readonly HashSet<string> _valueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _keyPathForms = new HashSet<string>();
        private readonly object _sync = new object();
        private Dictionary<string, string> _lastValues;
        private Timer _timer;

        private RegMonitorManager(string keyPath, bool is32)
        {
            _keyPath = keyPath;
            _is32 = is32;
        }

        public static RegMonitorManager GetInstance(string keyPath, bool is32)
        {
            if (string.IsNullOrWhiteSpace(keyPath))
            {
                throw new ArgumentException("The key path is empty.");
            }

            var monitor = Monitors.GetOrAdd(keyPath + "|" + is32, _ => new RegMonitorManager(keyPath, is32));
            lock (monitor._sync)
            {
                monitor._keyPathForms.Add(keyPath);
            }

            return monitor;
        }

        public void Subscribe(string valueName)
        {
            lock (_sync)
            {
                _valueNames.Add(valueName);
                if (_timer == null)
                {
                    _lastValues = ReadValues();
                    _timer = new Timer(_ => Check(), null, PollInterval, PollInterval);
                }
            }
        }

        public void Unsubscribe(string valueName)
        {
            lock (_sync)
            {
                _valueNames.Remove(valueName);
                if (_valueNames.Count == 0)
                {
                    _timer?.Dispose();
                    _timer = null;
                    _keyPathForms.Clear();
                }
            }
        }

        private Dictionary<string, string> ReadValues()
        {
            return Device.Registry.QueryAll(_keyPath, _is32) ?? new Dictionary<string, string>();
        }

        private void Check()
        {
            var changes = new List<RegistryChangeEventArgs>();
            lock (_sync)
            {
                if (_timer == null)
                {
                    return;
                }

                var values = ReadValues();
                var names = new HashSet<string>(values.Keys, StringComparer.OrdinalIgnoreCase);
                names.UnionWith(_lastValues.Keys);
                foreach (var name in names)
                {
                    if (!_valueNames.Contains(string.Empty) && !_valueNames.Contains(name))
                    {
                        continue;
                    }

                    _lastValues.TryGetValue(name, out var oldValue);
                    values.TryGetValue(name, out var newValue);
                    if (oldValue != newValue)
                    {
                        foreach (var keyPath in _keyPathForms)
                        {
                            changes.Add(new RegistryChangeEventArgs { KeyPath = keyPath, ValueName = name, OldValue = oldValue, NewValue = newValue });
                        }
                    }
                }

                _lastValues = values;
            }

            foreach (var change in changes)
            {
                try
                {
                    EventHelper.FireCustomEvent(new Event { Name = "RegistryChangeEvent", EventArgs = change.ToJson() });
                }
                catch (Exception ex)
                {
                    Logger.Error("RegistryChangeEvent of " + _keyPath + " not fired: " + ex.Message);
                }
            }
        }
    }
}
