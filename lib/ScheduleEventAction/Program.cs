using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService.ScheduleEventAction
{
    public static class Program
    {
        /// <summary>
        /// ScheduleEventAction.exe &lt;task name&gt;: tells the service the task ran (its ScheduleEvent, which the service
        /// hands to the task's subscribers); the exit code is the event hub's error code.
        /// </summary>
        public static int Main(string[] args)
        {
            return EventHelper.FireCustomEvent(new Event { Name = "ScheduleEvent", EventArgs = new ScheduleEventArgs { TaskName = args[0] }.ToJson() });
        }
    }
}
