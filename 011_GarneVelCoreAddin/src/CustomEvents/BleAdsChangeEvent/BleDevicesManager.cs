using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.LogUtil;
using GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent.FSM;

namespace GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent
{
    /// <summary>
    /// The BLE devices callers asked to monitor. The advertisement scan runs while any device is monitored and
    /// stops when the last one is released.
    /// </summary>
    public class BleDevicesManager
    {
        private static readonly Lazy<BleDevicesManager> InstanceLazy = new Lazy<BleDevicesManager>(() => new BleDevicesManager());
        private readonly HashSet<string> _devices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static BleDevicesManager Instance => InstanceLazy.Value;

        private BleDevicesManager()
        {
        }

        public string[] MonitoredDevices
        {
            get
            {
                lock (_devices)
                {
                    return _devices.ToArray();
                }
            }
        }

        public void Monitor(IEnumerable<string> deviceIds)
        {
            lock (_devices)
            {
                _devices.UnionWith(deviceIds.Where(d => !string.IsNullOrWhiteSpace(d)));
                Logger.Info("BLE devices monitored: " + string.Join(",", _devices));
                UpdateScan();
            }
        }

        /// <summary>
        /// Releases the devices named, or all of them when none are named.
        /// </summary>
        public void Release(IEnumerable<string> deviceIds)
        {
            lock (_devices)
            {
                if (deviceIds == null || !deviceIds.Any())
                {
                    _devices.Clear();
                }
                else
                {
                    _devices.ExceptWith(deviceIds);
                }

                UpdateScan();
            }
        }

        private void UpdateScan()
        {
            BleAdsFsm.Instance.Fire(_devices.Count > 0 ? ScanTriggers.Start : ScanTriggers.Stop);
        }
    }
}
