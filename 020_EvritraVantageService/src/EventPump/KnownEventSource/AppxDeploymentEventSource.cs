using System;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    /// <summary>
    /// AppxDeploymentEvent comes from the system's app package deployment (store apps added, updated, removed). A
    /// system without app packages, as this one, deploys none, so this source has nothing to watch and fires nothing.
    /// </summary>
    internal class AppxDeploymentEventSource : IKnownEventSource
    {
        private static readonly Lazy<AppxDeploymentEventSource> InstanceLazy =
            new Lazy<AppxDeploymentEventSource>(() => new AppxDeploymentEventSource());

        public static AppxDeploymentEventSource Instance => InstanceLazy.Value;

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
