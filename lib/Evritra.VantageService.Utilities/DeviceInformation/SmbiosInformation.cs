using System;
using System.IO;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    /// <summary>
    /// The firmware's (SMBIOS) description of the machine: from /sys/class/dmi/id where the system publishes it,
    /// else from the BIOS key of the registry. Empty when neither has the value.
    /// </summary>
    public class SmbiosInformation : Smbios.ISmbInfo
    {
        private const string BiosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";

        public string BiosVersion => Read("bios_version", "BIOSVersion");

        public string BiosDate => Read("bios_date", "BIOSReleaseDate");

        public string Manufacturer => Read("sys_vendor", "SystemManufacturer");

        public string Family => Read("product_family", "SystemFamily");

        public string Brand => Read("product_version", "SystemVersion");

        /// <summary>
        /// Machine type and model, e.g. 20XWCTO1WW.
        /// </summary>
        public string Mtm => Read("product_name", "SystemProductName");

        /// <summary>
        /// Machine type: the first four characters of the type and model.
        /// </summary>
        public string Mt => Mtm.Length >= 4 ? Mtm.Substring(0, 4) : Mtm;

        public string Sku => Read("product_sku", "SystemSKU");

        /// <summary>
        /// The embedded controller's firmware release ("major.minor"); empty where the firmware doesn't say.
        /// </summary>
        public string EcVersion => Read("ec_firmware_release", "ECFirmwareMajorRelease");

        public string SubBrand => Read("product_version", "SystemVersion");

        public string EvritraSerialNumber => Read("product_serial", "SystemSerialNumber");

        /// <summary>
        /// The chassis type the firmware reports (SMBIOS type 3); Unknown where it can't be read.
        /// </summary>
        public Smbios.Model.EnclosureType EvritraEnclosureType =>
            int.TryParse(Read("chassis_type", "EnclosureType"), out var type) ? (Smbios.Model.EnclosureType)type : Smbios.Model.EnclosureType.Unknown;

        /// <summary>
        /// The system UUID, or the installation's machine id where the UUID can't be read.
        /// </summary>
        public string EvritraDeviceId
        {
            get
            {
                var uuid = Read("product_uuid", "SystemUUID");
                return uuid.Length > 0 ? uuid : ReadFile("/etc/machine-id");
            }
        }

        private static string ReadFile(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static string Read(string dmiFile, string registryValue)
        {
            try
            {
                var path = Path.Combine("/sys/class/dmi/id", dmiFile);
                if (File.Exists(path))
                {
                    return File.ReadAllText(path).Trim();
                }

                return Registry.GetValue(BiosKey, registryValue, null)?.ToString() ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
