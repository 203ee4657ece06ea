namespace Evritra.VantageService.Utilities.DeviceInformation.Smbios.Model
{
    /// <summary>
    /// SMBIOS system enclosure (chassis) type, by its SMBIOS number; only the kinds callers compare are named.
    /// </summary>
    public enum EnclosureType
    {
        Unknown = 0,
        OptiarcDesktop = 3,
        OptiarcTower = 7,
        Portable = 8,
    }
}
