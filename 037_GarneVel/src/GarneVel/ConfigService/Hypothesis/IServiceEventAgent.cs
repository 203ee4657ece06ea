using System;

namespace GarneVel.ConfigService.Hypothesis
{
    /// <summary>
    /// The service's own event agent, as the config side listens to it.
    /// </summary>
    public interface IServiceEventAgent
    {
        event EventHandler<SelfSelectConfig> SelfSelectChangeEvent;
    }
}
