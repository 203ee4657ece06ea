using System;
using System.IO;
using Microsoft.Win32;

namespace GarneVel.SetupUtility.Utilities
{
    public static class ServiceUtil
    {
        /// <summary>
        /// Whether the system has a service of that name (registered under Services, or a systemd unit elsewhere).
        /// </summary>
        public static bool IsServiceInstalled(string name)
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name))
                    {
                        return key != null;
                    }
                }

                return File.Exists($"/etc/systemd/system/{name}.service") || File.Exists($"/lib/systemd/system/{name}.service");
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
