namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>The device-change kinds of a DeviceChangeEvent, numbered as the system's device broadcasts.</summary>
    public enum DeviceChangeTrigger : uint
    {
        ARRIVAL = 0x8000,
        REMOVECOMPLETE = 0x8004
    }
}
