using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class DeviceChangeEventArgs : Serialization<DeviceChangeEventArgs>
    {
    }
}
