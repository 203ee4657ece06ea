using System.Threading.Tasks;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Tvsu.Util;

namespace GarneVel.SystemUpdateAddin.Dock
{
    /// <summary>
    /// Updates a supported dock when it is attached, unless group policy turns dock updates off. While it runs the
    /// addin stays loaded (isDockWMIRunning, read under isDockWMILock).
    /// </summary>
    public class DockAutoUpdate
    {
        public static readonly object isDockWMILock = new object();

        public static bool isDockWMIRunning;

        private readonly IADPolicyAgentWrapper _policy;
        private readonly SystemUpdateAgentWrapper _agent;

        public DockAutoUpdate(IADPolicyAgentWrapper policy, SystemUpdateAgentWrapper agent)
        {
            _policy = policy;
            _agent = agent;
        }

        public async Task RunAutoUpdateAsync(uint trigger)
        {
            if (trigger != (uint)DeviceChangeTrigger.ARRIVAL || !USBDevInfo.Instance.IsDockFound)
            {
                return;
            }

            if (_policy.IsTurnOffDockAutoUpdate == true)
            {
                Logger.Info("Dock auto update is turned off by policy.");
                return;
            }

            lock (isDockWMILock)
            {
                isDockWMIRunning = true;
            }

            try
            {
                var dockId = !string.IsNullOrEmpty(USBDevInfo.Instance.SerialNumber) ? USBDevInfo.Instance.SerialNumber : USBDevInfo.Instance.MACAddress;
                await _agent.SearchAndDownloadInstallDockUpdates(dockId);
            }
            finally
            {
                lock (isDockWMILock)
                {
                    isDockWMIRunning = false;
                }
            }
        }
    }
}
