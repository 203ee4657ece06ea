using System.Threading.Tasks;
using Tvt.Util.Enum;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>The agent as the dock-connection handler reaches it: the dock's search and install run.</summary>
    public class SystemUpdateAgentWrapper
    {
        /// <summary>Searches the updates of the attached dock and installs them, recording the dock's firmware state.</summary>
        public Task SearchAndDownloadInstallDockUpdates(string dockId) =>
            RequestResponder.GetInstance().Agent.SearchAndDownloadInstallUpdates(SystemUpdateAgent.TriggerType.DockAttachEvent, ExecuteType.NotifyCaller, DockId: dockId);
    }
}
