/// <summary>
/// Enums for add-in liveness, the feature codes and the ON/OFF requests passed to
/// AddinStatusMgr.StatusChangeEffectOnAddin.
/// </summary>
public enum AddinStatus
{
    Alive = 0,
    NotAlive
}
public enum FeatureCode
{
    Wireless = 0,
    SuperResolution,
    OverClock,
    WirelessSwitch,
    WirelessBoost,
    TrafficShaper
}
public enum AddinRequest
{
    ON = 0,
    OFF
}
