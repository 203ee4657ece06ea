// Stand-in for WinRT Windows.Devices.Bluetooth.BluetoothDevice: the selector of Bluetooth devices, which the device
// watcher (Devices/Enumeration/DeviceWatcher.cs) answers from the device-state file ("bluetooth").
namespace Windows.Devices.Bluetooth
{
    public sealed class BluetoothDevice
    {
        internal const string Selector = "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\"";

        public static string GetDeviceSelector()
        {
            return Selector;
        }
    }
}
