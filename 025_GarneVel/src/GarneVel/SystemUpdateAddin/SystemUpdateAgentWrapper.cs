using System;
using System.Threading.Tasks;
using Tvt.Util.Enum;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>The agent as the dock-connection handler reaches it: the dock's search and install run.</summary>
    public class SystemUpdateAgentWrapper
    {
        // The agent's run state is process-wide (static), so the dock runs share it with the responder's agent.
        private static readonly Lazy<SystemUpdateAgent> Agent = new Lazy<SystemUpdateAgent>(() => new SystemUpdateAgent());

        /// <summary>Searches the updates of the attached dock and installs them, recording the dock's firmware state.</summary>
        public Task SearchAndDownloadInstallDockUpdates(string dockId) =>
            Agent.Value.SearchAndDownloadInstallUpdates(SystemUpdateAgent.TriggerType.DockAttachEvent, ExecuteType.NotifyCaller, DockId: dockId);
    }
}
