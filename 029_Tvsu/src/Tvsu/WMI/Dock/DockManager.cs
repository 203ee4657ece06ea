namespace Tvsu.WMI.Dock
{
    /// <summary>A dock's firmware update record: the dock, its old and new firmware, and how the update went.</summary>
    public class DockManager
    {
        public string DockId { get; set; }
        public string MachineType { get; set; }
        public string MACAddress { get; set; }
        public string SerialNumber { get; set; }
        public string OldVersion { get; set; }
        public string NewVersion { get; set; }
        public string ErrorCode { get; set; }
        public string FWUpdateDate { get; set; }
        public string UpdateStatus { get; set; }
    }
}
