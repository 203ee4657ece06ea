using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class NetworkChangeEventArgs : Serialization<NetworkChangeEventArgs>
    {
        public bool IsConnected { get; set; }
    }
}
