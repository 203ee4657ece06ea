/*
 * Pairs two identifier strings, set once through the constructor and read-only to outside code
 * because the property setters are private.
 */
namespace Tvsu.Util
{
    public class USBDeviceInfo
    {
        public USBDeviceInfo(string deviceID, string pnpDeviceID)
        {
            this.DeviceID = deviceID;
            this.PnpDeviceID = pnpDeviceID;
        }

        public string DeviceID { get; private set; }

        public string PnpDeviceID { get; private set; }
    }
}
