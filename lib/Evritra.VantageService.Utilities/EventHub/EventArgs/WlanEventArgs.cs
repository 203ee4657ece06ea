using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class WlanEventArgs : Serialization<WlanEventArgs>
    {
    }
}
