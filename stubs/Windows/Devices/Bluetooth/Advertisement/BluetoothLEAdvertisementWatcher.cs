// Stand-in for WinRT Windows.Devices.Bluetooth.Advertisement (no Bluetooth radio here): the watcher hears the devices
// advertising in the device-state file, "bleAdvertisements": [{ "address": "C0-FF-EE-00-11-22", "manufacturerData":
// [{ "companyId": 6127, "data": "A0-89-01-..." }] }] (default none). Start reports each device's advertisement as
// Received; the file is then read every second and an advertisement that is new or changed is reported again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public sealed class BluetoothLEAdvertisementWatcher
    {
        private readonly object _sync = new object();
        private Dictionary<string, string> _heard = new Dictionary<string, string>();
        private Timer _timer;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            lock (_sync)
            {
                _heard.Clear();
            }

            _timer = new Timer(_ => Poll(), null, 0, 1000);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void Poll()
        {
            lock (_sync)
            {
                var now = (WinRTDeviceState.Get("bleAdvertisements") as JArray ?? new JArray()).ToDictionary(d => (string)d["address"], d => d);
                foreach (var device in now.Where(d => !_heard.TryGetValue(d.Key, out var was) || was != d.Value.ToString()))
                {
                    Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs
                    {
                        BluetoothAddress = ulong.Parse(device.Key.Replace("-", "").Replace(":", ""), NumberStyles.HexNumber),
                        Advertisement = new BluetoothLEAdvertisement
                        {
                            ManufacturerData = (device.Value["manufacturerData"] ?? new JArray()).Select(m => new BluetoothLEManufacturerData
                            {
                                CompanyId = (ushort)m["companyId"],
                                Data = new ByteBuffer(((string)m["data"]).Split('-').Select(b => Convert.ToByte(b, 16)).ToArray())
                            }).ToList()
                        }
                    });
                }

                _heard = now.ToDictionary(d => d.Key, d => d.Value.ToString());
            }
        }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }

        public BluetoothLEAdvertisement Advertisement { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; internal set; }
    }

    public sealed class BluetoothLEManufacturerData
    {
        public ushort CompanyId { get; internal set; }

        public IBuffer Data { get; internal set; }
    }
}
