using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>A subscription to the session changes (logon, unlock, ...) handed on without the service's delay.</summary>
    public class UndelayedSessionChangeSubArgs : CustomEventSubArgs
    {
        public UndelayedSessionChangeSubArgs()
        {
            EventName = "UndelayedSessionChangeEvent";
        }

        public SessionChangeTrigger[] Triggers { get; set; }
    }
}
