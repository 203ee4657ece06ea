using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class AppxDeploymentEventArgs : Serialization<AppxDeploymentEventArgs>
    {
        public AppxDeploymentTrigger Trigger { get; set; }
    }
}
