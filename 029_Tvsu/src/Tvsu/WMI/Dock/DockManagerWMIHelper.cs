using System;
using System.Management;
using Evritra.VantageService.Utilities;

namespace Tvsu.WMI.Dock
{
    /// <summary>Publishes the dock firmware update record in WMI (class Evritra_DockManager, one instance per dock).</summary>
    public sealed class DockManagerWMIHelper
    {
        private static readonly Lazy<DockManagerWMIHelper> _instance = new Lazy<DockManagerWMIHelper>(() => new DockManagerWMIHelper());

        private DockPackgeInfo _info;

        public static DockManagerWMIHelper Instance => _instance.Value;

        public void InitializeData(DockPackgeInfo info)
        {
            _info = info;
        }

        public void Save()
        {
            var dock = _info?.dockManager;
            if (dock == null)
            {
                return;
            }
            DockWMIManager.Put("Evritra_DockManager", dock.DockId, instance =>
            {
                instance["PackageID"] = _info.packageID;
                instance["MachineType"] = dock.MachineType;
                instance["MACAddress"] = dock.MACAddress;
                instance["SerialNumber"] = dock.SerialNumber;
                instance["OldVersion"] = dock.OldVersion;
                instance["NewVersion"] = dock.NewVersion;
                instance["ErrorCode"] = dock.ErrorCode;
                instance["FWUpdateDate"] = dock.FWUpdateDate;
                instance["UpdateStatus"] = dock.UpdateStatus;
            });
        }
    }
}
