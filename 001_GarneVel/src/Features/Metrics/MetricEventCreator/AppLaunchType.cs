namespace GarneVel.Features.Metrics.MetricEventCreator
{
    /// <summary>How the app was started, as the launch metric and user insight report it.</summary>
    public enum AppLaunchType
    {
        SelfStart,
        StartFromTray,
        StartToTray,
        StartFromOtherEntry
    }
}
