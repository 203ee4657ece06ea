using System.Runtime.InteropServices;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.InjectionObject.Components
{
    /// <summary>vantageAPI.DeviceManager: the machine's identity (SMBIOS and OS) as JSON for the web UI.</summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class DeviceManager
    {
        public string GetMachineInfo()
        {
            return new
            {
                manufacturer = Device.Smbios.Manufacturer,
                brand = Device.Smbios.Brand,
                family = Device.Smbios.Family,
                mtm = Device.Smbios.Mtm,
                mt = Device.Smbios.Mt,
                sku = Device.Smbios.Sku,
                biosVersion = Device.Smbios.BiosVersion,
                serialNumber = Device.Smbios.EvritraSerialNumber,
                os = Device.Os.OsName,
                osVersion = Device.Os.OsFullVersion,
                locale = Device.Os.CurrentLocale
            }.ToJson();
        }
    }
}
