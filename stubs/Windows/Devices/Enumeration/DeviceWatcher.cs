// Stand-in for WinRT Windows.Devices.Enumeration.DeviceWatcher over the device-state file: for the Bluetooth selector
// the devices are "bluetooth": [{ "id": "Bluetooth#Bluetooth<radio>-<address>", "name", "isConnected" }] (default
// none). Start reports each device as Added; the file is then read every second, a device whose isConnected changed
// is reported as Updated and one that is gone as Removed. Its properties hold System.Devices.Aep.IsConnected.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Windows.Devices.Bluetooth;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceWatcher
    {
        private const string IsConnected = "System.Devices.Aep.IsConnected";
        private readonly string _selector;
        private Dictionary<string, bool> _known = new Dictionary<string, bool>();
        private Timer _timer;

        internal DeviceWatcher(string selector)
        {
            _selector = selector;
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;

        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;

        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

        public void Start()
        {
            foreach (var device in Read())
            {
                _known[device.Key] = device.Value.Item2;
                Added?.Invoke(this, new DeviceInformation(device.Key, device.Value.Item1) { Properties = Properties(device.Value.Item2) });
            }

            _timer = new Timer(_ => Poll(), null, 1000, 1000);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void Poll()
        {
            var now = Read();
            foreach (var device in now.Where(d => !_known.TryGetValue(d.Key, out var was) || was != d.Value.Item2))
            {
                if (_known.ContainsKey(device.Key))
                {
                    Updated?.Invoke(this, new DeviceInformationUpdate(device.Key, Properties(device.Value.Item2)));
                }
                else
                {
                    Added?.Invoke(this, new DeviceInformation(device.Key, device.Value.Item1) { Properties = Properties(device.Value.Item2) });
                }
            }

            foreach (var gone in _known.Keys.Where(id => !now.ContainsKey(id)).ToList())
            {
                Removed?.Invoke(this, new DeviceInformationUpdate(gone, new Dictionary<string, object>()));
            }

            _known = now.ToDictionary(d => d.Key, d => d.Value.Item2);
        }

        private Dictionary<string, (string, bool)> Read()
        {
            var devices = _selector == BluetoothDevice.Selector ? WinRTDeviceState.Get("bluetooth") as JArray : null;
            return (devices ?? new JArray()).ToDictionary(d => (string)d["id"], d => ((string)d["name"], (bool?)d["isConnected"] ?? false));
        }

        private static IReadOnlyDictionary<string, object> Properties(bool isConnected)
        {
            return new Dictionary<string, object> { [IsConnected] = isConnected };
        }
    }
}
