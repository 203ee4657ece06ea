namespace Evritra.VantageService.Utilities.DeviceInformation.Smbios
{
    /// <summary>
    /// The SMBIOS facts of the machine (Device.Smbios).
    /// </summary>
    public interface ISmbInfo
    {
        string Family { get; }

        string Mt { get; }

        string Mtm { get; }

        string BiosVersion { get; }
    }
}
