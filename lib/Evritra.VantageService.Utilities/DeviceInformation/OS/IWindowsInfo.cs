namespace Evritra.VantageService.Utilities.DeviceInformation.OS
{
    /// <summary>
    /// The operating-system facts of the machine (Device.Os).
    /// </summary>
    public interface IWindowsInfo
    {
        bool IsSMode { get; }

        string OsSku { get; }
    }
}
