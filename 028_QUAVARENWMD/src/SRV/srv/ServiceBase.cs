namespace QUAVAREN.WMD.SRV.srv
{
    /// <summary>
    /// Base of the optimizer's feature services (WifiInfoService); each registers itself with CommonService, which
    /// starts and stops it by its feature switch.
    /// </summary>
    public abstract class ServiceBase
    {
    }
}
