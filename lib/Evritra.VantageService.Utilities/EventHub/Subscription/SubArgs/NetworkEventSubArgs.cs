namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>A subscription to NetworkChangeEvent for the kinds of change in Triggers.</summary>
    public class NetworkEventSubArgs : CustomEventSubArgs
    {
        public NetworkEventSubArgs()
        {
            EventName = "NetworkChangeEvent";
        }

        public NetworkChangeTrigger[] Triggers { get; set; }
    }
}
