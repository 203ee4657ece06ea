using System;
using System.IO;

namespace Evritra.VantageService.Utilities.DeviceInformation.Device
{
    /// <summary>
    /// This machine's SMBIOS identity, as the firmware tables give it (read through /sys/class/dmi/id here); a
    /// field the firmware does not give, or that this user may not read, is empty.
    /// </summary>
    public static class Smbios
    {
        private const string DmiFolder = "/sys/class/dmi/id";

        public static string Mtm => Read("product_name");

        public static string Family => Read("product_family");

        public static string Brand => Read("sys_vendor");

        public static string SubBrand => Read("product_version");

        public static string EvritraSerialNumber => Read("product_serial");

        /// <summary>
        /// The system UUID, or the installation's machine id where the UUID can't be read.
        /// </summary>
        public static string EvritraDeviceId
        {
            get
            {
                var uuid = Read("product_uuid");
                return uuid.Length > 0 ? uuid : ReadFile("/etc/machine-id");
            }
        }

        private static string Read(string field)
        {
            return ReadFile(Path.Combine(DmiFolder, field));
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
    }
}
