namespace Tvsu.WMI.Dock
{
    /// <summary>A dock update record with the firmware package that updates it.</summary>
    public class DockPackgeInfo
    {
        public DockManager dockManager { get; set; }
        public string packageID { get; set; }
    }
}
