using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// A subscription to UndelayedSessionChangeEvent (session changes delivered at once), for the triggers named.
    /// </summary>
    public class UndelayedSessionChangeSubArgs : CustomEventSubArgs
    {
        public UndelayedSessionChangeSubArgs()
        {
            EventName = "UndelayedSessionChangeEvent";
        }

        public SessionChangeTrigger[] Triggers { get; set; }
    }
}
