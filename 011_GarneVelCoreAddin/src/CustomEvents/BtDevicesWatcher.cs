/*
 * Watches Bluetooth association endpoints through a Windows DeviceWatcher and turns their
 * connection state into custom hub events. Start creates the watcher once, guarded by a static
 * flag, and wires the Added, Updated and Removed handlers; Stop halts that same watcher. Each
 * handler takes the address part of the device id, turns colons into dashes, uppercases it and
 * fires a connected, disconnected or removed event whose arguments are the JSON-serialized
 * address. Added and Updated choose connected or disconnected from the
 * System.Devices.Aep.IsConnected property, and fire nothing when the property is absent.
 */
using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace GarneVel.CoreAddin.CustomEvents
{
    public class BtDevicesWatcher : ICustomEventSource
    {
        /// <summary>
        /// Lazy singleton, but the watcher and the start flag are static, so all access goes
        /// through one shared watcher either way.
        /// </summary>
        private static readonly Lazy<BtDevicesWatcher> InstanceLazy = new Lazy<BtDevicesWatcher>(() => new BtDevicesWatcher());

        /// <summary>
        /// Listed in the requested properties so that Added and Updated notifications carry the
        /// connection state in their property bag.
        /// </summary>
        private const string SystemDevicesAepIsConnected = "System.Devices.Aep.IsConnected";

        public static BtDevicesWatcher Instance => InstanceLazy.Value;

        private static DeviceWatcher _deviceWatcher;

        /// <summary>
        /// Keeps a second watcher from being created; Start sets it and Stop clears it.
        /// </summary>
        private static bool _isStart = false;

        public void Start()
        {
            try
            {
                // A repeated Start while the flag is set does nothing.
                if (!_isStart)
                {
                    StartBtDevicesWatcher();
                    _isStart = true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while start monitor Bluetooth Devices, exception: {ex.Message}");
            }
        }

        public void Stop()
        {
            try
            {
                if (_isStart)
                {
                    // Only the watcher is stopped. A later Start builds a new watcher through
                    // StartBtDevicesWatcher instead of restarting this one.
                    _deviceWatcher.Stop();
                    _isStart = false;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while stop monitor Bluetooth Devices, exception: {ex.Message}");
            }
        }

        private static void StartBtDevicesWatcher()
        {
            try
            {
                var requestProperties = new[] { SystemDevicesAepIsConnected };
                // The Bluetooth selector combined with AssociationEndpoint kind makes the watcher
                // report Bluetooth devices as association endpoints rather than as device
                // interfaces.
                _deviceWatcher = DeviceInformation.CreateWatcher(BluetoothDevice.GetDeviceSelector(),
                    requestProperties,
                    DeviceInformationKind.AssociationEndpoint);

                _deviceWatcher.Added += DeviceAdded;
                _deviceWatcher.Updated += DeviceUpdated;
                _deviceWatcher.Removed += DeviceRemoved;
                // Handlers are attached before Start so the first enumeration notifications reach
                // them.
                _deviceWatcher.Start();

                LogUtil.Logger.Info("BtDevicesWatcher Started");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while Subscribe All BtDevices Watcher, exception: {ex.Message}");
            }
        }

        private static void DeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate deviceInfo)
        {
            // Keeps only the second dash-separated segment of the id. For example
            // "X-aa:bb:cc:dd:ee:ff" gives "aa:bb:cc:dd:ee:ff", which becomes "aa-bb-cc-dd-ee-ff"
            // here and "AA-BB-CC-DD-EE-FF" in the event.
            var deviceAddressHexStr = deviceInfo.Id.Split('-')[1];
            FireBtDeviceRemoveEvent(deviceAddressHexStr.Replace(":", "-"));
        }

        /// <summary>
        /// Removal carries no connection state, so this event is fired unconditionally.
        /// </summary>
        private static void FireBtDeviceRemoveEvent(string btAddress)
        {
            LogUtil.Logger.Info("BtDeviceRemovedEvent");
            EventHelper.FireCustomEvent(new Event
            {
                Name = "BtDeviceRemovedEvent",
                EventArgs = SerializeUtil.ToJson(btAddress.ToUpperInvariant())
            });
        }

        private static void DeviceAdded(DeviceWatcher sender, DeviceInformation deviceInfo)
        {
            var deviceAddressHexStr = deviceInfo.Id.Split('-')[1];

            // When the update does not include the connection property, no event is raised for it.
            if (deviceInfo.Properties.TryGetValue(SystemDevicesAepIsConnected, out var isConnected))
            {
                FireBtDeviceEvent(deviceAddressHexStr, isConnected);
            }
        }

        private static void DeviceUpdated(DeviceWatcher sender, DeviceInformationUpdate deviceInfo)
        {
            var deviceAddressHexStr = deviceInfo.Id.Split('-')[1];

            if (deviceInfo.Properties.TryGetValue(SystemDevicesAepIsConnected, out var isConnected))
            {
                FireBtDeviceEvent(deviceAddressHexStr, isConnected);
            }
        }

        /// <summary>
        /// Shared by Added and Updated, so both report the address in the same dash form.
        /// </summary>
        private static void FireBtDeviceEvent(string deviceAddressHexStr, object isConnectedObj)
        {
            var btAddress = deviceAddressHexStr.Replace(":", "-");

            // A missing (null) or false value is reported as disconnected. A value that is not a
            // bool throws at the cast.
            if (isConnectedObj != null && (bool)isConnectedObj)
            {
                FireBtDeviceConnectedEvent(btAddress);
            }
            else
            {
                FireBtDeviceDisConnectedEvent(btAddress);
            }
        }

        private static void FireBtDeviceConnectedEvent(string btAddress)
        {
            LogUtil.Logger.Info("BtDeviceConnectedEvent");
            // Uppercasing gives all three event kinds the same address casing.
            EventHelper.FireCustomEvent(new Event
            {
                Name = "BtDeviceConnectedEvent",
                EventArgs = SerializeUtil.ToJson(btAddress.ToUpperInvariant())
            });
        }

        private static void FireBtDeviceDisConnectedEvent(string btAddress)
        {
            LogUtil.Logger.Info("BtDeviceDisConnectedEvent");
            EventHelper.FireCustomEvent(new Event
            {
                Name = "BtDeviceDisConnectedEvent",
                EventArgs = SerializeUtil.ToJson(btAddress.ToUpperInvariant())
            });
        }
    }
}
