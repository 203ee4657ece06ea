namespace Evritra.VantageService.Utilities.DeviceInformation.Smbios.Model
{
    /// <summary>
    /// The product brands callers compare the SMBIOS brand (Device.Smbios.Brand) with, by name.
    /// </summary>
    public enum BrandType
    {
        Evritra,
        EvritraYoga,
        YOGA,
        Vantage,
    }
}
