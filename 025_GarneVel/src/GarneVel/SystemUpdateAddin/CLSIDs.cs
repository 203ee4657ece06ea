using System;
using Microsoft.Win32;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// Class ids of the COM servers the addin calls. The UAC controller (the vendor's power and elevation service)
    /// is registered by its own installer: its class id is read from the value UACControllerCLSID under
    /// HKLM\SOFTWARE\Evritra\SystemUpdateAddin (empty when it is not installed, and then creating it fails).
    /// </summary>
    public static class CLSIDs
    {
        public static Guid UACControllerCOM => Read("UACControllerCLSID");

        private static Guid Read(string valueName)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\SystemUpdateAddin"))
                {
                    return Guid.TryParse(key?.GetValue(valueName)?.ToString(), out var clsid) ? clsid : Guid.Empty;
                }
            }
            catch (Exception)
            {
                return Guid.Empty;
            }
        }
    }
}
