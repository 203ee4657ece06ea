using System;
using System.Linq;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;

namespace GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent
{
    /// <summary>
    /// The advertisement watcher BleAdsFsm runs while Scanning. Each advertisement heard with manufacturer data is fired
    /// as BleAdvertisementEvent: the company id is the VendorId, the data's first two bytes (big-endian) the ProductId,
    /// and the data goes on whole, dash-separated hex (its byte 5 the sequence, 6-8 the battery, 15 the pairing flag).
    /// </summary>
    internal static class BleAdvertisementScan
    {
        private static BluetoothLEAdvertisementWatcher _watcher;

        public static void Start()
        {
            Stop();
            _watcher = new BluetoothLEAdvertisementWatcher();
            _watcher.Received += OnReceived;
            _watcher.Start();
        }

        public static void Stop()
        {
            _watcher?.Stop();
            _watcher = null;
        }

        private static void OnReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            try
            {
                var manufacturer = args.Advertisement.ManufacturerData.FirstOrDefault();
                if (manufacturer == null || manufacturer.Data.Length < 2)
                {
                    return;
                }

                var data = new byte[manufacturer.Data.Length];
                using (var reader = DataReader.FromBuffer(manufacturer.Data))
                {
                    reader.ReadBytes(data);
                }

                var eventArgs = new JObject
                {
                    ["VendorId"] = manufacturer.CompanyId.ToString("X4"),
                    ["ProductId"] = (data[0] << 8 | data[1]).ToString("X4"),
                    // The address as BtDevicesWatcher reports devices: "AA-BB-CC-DD-EE-FF".
                    ["BluetoothAddress"] = BitConverter.ToString(BitConverter.GetBytes(args.BluetoothAddress).Take(6).Reverse().ToArray()),
                    ["BluetoothLEAddress"] = args.BluetoothAddress,
                    ["BLEAdvertisementData"] = BitConverter.ToString(data)
                };
                EventHelper.FireCustomEvent(new Event { Name = "BleAdvertisementEvent", EventArgs = eventArgs.ToString(Formatting.None) });
            }
            catch (Exception e)
            {
                Logger.Warn("BleAdvertisementScan: " + e.Message);
            }
        }
    }
}
