using System;
using System.Management;
using Evritra.VantageService.Utilities;

namespace Tvsu.WMI.Dock
{
    /// <summary>
    /// Publishes the connected dock in WMI: its device (class Evritra_DockDevice) and its firmware state (class
    /// Evritra_DockInfo), one instance per dock id.
    /// </summary>
    public sealed class DockWMIManager
    {
        public const string Namespace = @"root\Evritra\Dock";

        private static readonly Lazy<DockWMIManager> _instance = new Lazy<DockWMIManager>(() => new DockWMIManager());

        public static DockWMIManager Instance => _instance.Value;

        public void UpdateDockDeviceWMIInfoByDockId(string dockId, string availableFWVersion)
        {
            var device = DockDevice.GetInstance();
            Put("Evritra_DockDevice", dockId, instance =>
            {
                instance["FWVersion"] = device?.FWVersion;
                instance["MACAddress"] = device?.MACAddress;
                instance["MachineType"] = device?.MachineType;
                instance["SerialNumber"] = device?.SerialNumber;
                instance["AvailableFWVersion"] = availableFWVersion;
            });
        }

        public void UpdateDockInfoWMIInfoByDockId(string dockId, string lastUpdateOn, bool latestFirmwareFlag, string availableFWVersion)
        {
            var info = DockInfo.GetDockInfo(DockDevice.GetInstance());
            Put("Evritra_DockInfo", dockId, instance =>
            {
                instance["FWVersion"] = info?.FWVersion;
                instance["Date"] = info?.Date ?? DateTime.Now.ToString("u");
                instance["LastUpdateOn"] = lastUpdateOn ?? string.Empty;
                instance["LatestFirmwareFlag"] = latestFirmwareFlag;
                instance["AvailableFWVersion"] = availableFWVersion ?? string.Empty;
            });
        }

        internal static void Put(string className, string dockId, Action<ManagementObject> fill)
        {
            if (string.IsNullOrEmpty(dockId))
            {
                return;
            }
            try
            {
                using (var cls = new ManagementClass(Namespace, className, null))
                {
                    var instance = cls.CreateInstance();
                    instance["InstanceName"] = dockId;
                    instance["DockId"] = dockId;
                    fill(instance);
                    instance.Put();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Dock WMI " + className + ": " + ex.Message);
            }
        }
    }
}
