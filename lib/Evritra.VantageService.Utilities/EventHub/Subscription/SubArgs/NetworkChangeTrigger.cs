namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>Kinds of network change: a network connected, an address changed.</summary>
    public enum NetworkChangeTrigger
    {
        NetwConnected,
        IpUpdated
    }
}
