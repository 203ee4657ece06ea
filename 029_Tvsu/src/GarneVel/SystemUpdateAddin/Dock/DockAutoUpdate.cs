using System;
using System.Linq;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Tvsu.Logic;
using Tvsu.Util;
using Tvsu.WMI.Dock;
using Tvt.XmlPackageProcessor;

namespace GarneVel.SystemUpdateAddin.Dock
{
    /// <summary>
    /// Updates a dock when it is connected: unless the group policy turns dock updates off, searches the update
    /// catalogue, installs the dock firmware packages it finds, and publishes the dock's firmware state in WMI.
    /// (The agent wrapper the handler passes is not needed: the engine is called directly.)
    /// </summary>
    public class DockAutoUpdate
    {
        public static readonly object isDockWMILock = new object();

        public static bool isDockWMIRunning { get; private set; }

        private readonly ADPolicyAgentWrapper _policy;

        public DockAutoUpdate(ADPolicyAgentWrapper policy, object agentWrapper)
        {
            _policy = policy;
        }

        public async Task RunAutoUpdateAsync(uint trigger)
        {
            if (trigger != (uint)DeviceChangeTrigger.ARRIVAL)
            {
                return;
            }
            if (_policy?.IsTurnOffDockAutoUpdate == true)
            {
                LogUtil.Logger.Info("Dock auto update is turned off by policy.");
                return;
            }
            lock (isDockWMILock)
            {
                isDockWMIRunning = true;
            }
            try
            {
                var controller = PluginController.Instance;
                await controller.SearchUpdates(null, Tvt.Util.Enum.ExecuteType.NotifyCaller, false, null);
                var dockUpdates = controller.UpdateDetails().Where(u => u.Package?.PackageType?.Type == PackageType.dFirmware).ToArray();
                string dockId = !string.IsNullOrEmpty(USBDevInfo.Instance.SerialNumber) ? USBDevInfo.Instance.SerialNumber : USBDevInfo.Instance.MACAddress;
                string available = dockUpdates.Select(u => u.Package.Version).FirstOrDefault();
                if (dockUpdates.Length > 0)
                {
                    var status = await controller.DownLoadAndInstallUpdates(dockUpdates, new Tvsu.Beans.Update[0], null);
                    LogUtil.Logger.Info("Dock auto update: " + status);
                }
                DockWMIManager.Instance.UpdateDockDeviceWMIInfoByDockId(dockId, available);
                DockWMIManager.Instance.UpdateDockInfoWMIInfoByDockId(dockId, dockUpdates.Length > 0 ? DateTime.Now.ToString("u") : null, dockUpdates.Length == 0, available);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Dock auto update: " + ex.Message);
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
