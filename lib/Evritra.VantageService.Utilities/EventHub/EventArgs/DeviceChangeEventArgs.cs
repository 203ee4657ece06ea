using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class DeviceChangeEventArgs : Serialization<DeviceChangeEventArgs>
    {
        /// <summary>The device interface path, e.g. \\?\USB#VID_xxxx&amp;PID_xxxx#serial#{class guid}.</summary>
        public string DeviceName { get; set; }

        /// <summary>What happened to it (a SubArgs.DeviceChangeTrigger value).</summary>
        public uint Trigger { get; set; }
    }
}
