using Tvt.Util;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate
{
    /// <summary>The installed client apps, behind an interface for the agents that are made from it.</summary>
    public interface IEnvironmentUtilitiesWrapper
    {
        bool IsOnlyVantageLEInstalled();
    }

    public class EnvironmentUtilitiesWrapper : IEnvironmentUtilitiesWrapper
    {
        public bool IsOnlyVantageLEInstalled() => EnvironmentUtilities.IsVantageLEInstalled() && !EnvironmentUtilities.IsVantageInstalled();
    }
}
