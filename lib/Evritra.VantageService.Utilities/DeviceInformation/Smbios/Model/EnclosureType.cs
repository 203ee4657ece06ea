namespace Evritra.VantageService.Utilities.DeviceInformation.Smbios.Model
{
    /// <summary>
    /// The machine's enclosure (SMBIOS system enclosure type, numbered as SMBIOS numbers it).
    /// </summary>
    public enum EnclosureType
    {
        Other = 1,
        Unknown = 2,
        Desktop = 3,
        LowProfileDesktop = 4,
        PizzaBox = 5,
        MiniTower = 6,
        Tower = 7,
        Portable = 8,
        Laptop = 9,
        Notebook = 10,
        AllInOne = 13,
        Tablet = 30,
        Convertible = 31,
        Detachable = 32,
        MiniPc = 35,
    }
}
