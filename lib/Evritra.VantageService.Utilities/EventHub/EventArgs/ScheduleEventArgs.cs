using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class ScheduleEventArgs : Serialization<ScheduleEventArgs>
    {
    }
}
