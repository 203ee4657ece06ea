namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public enum WlanEventTrigger
    {
        Connected,
        Disconnected,
        WlanConnect = Connected,
        WlanDisconnect = Disconnected
    }
}
