using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;

namespace GarneVel.ConfigService
{
    public static class VantageSvcVersionDetector
    {
        public static string GetVantageSvcVersion()
        {
            var assemblyLocation = typeof(VantageSvcVersionDetector).Assembly.Location;

            try
            {
                // The certificate serves only as a check: CreateFromSignedFile throws for an
                // unsigned file, which sends control to the fallbacks.
                using (X509Certificate certificate = X509Certificate.CreateFromSignedFile(assemblyLocation))
                {
                    return FileVersionInfo.GetVersionInfo(assemblyLocation).FileVersion;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info()?.Invoke("Exception while GetVantageSvcVersion. Msg: " + ex.Message);

                try
                {
                    var file = new FileInfo(assemblyLocation);
                    // If the directory name is a version number, use it as the version
                    if (file.Directory?.Name != null && Regex.IsMatch(file.Directory.Name, @"\d+\.\d+\.\d+\.\d+"))
                    {
                        return file.Directory?.Name ?? "0.0.0.0";
                    }
                    else // If the directory doesn't contain the version number, read that from the registry
                    {
                        using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                        {
                            using (RegistryKey vantageKey =
                                    localKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VantageSRV_is1"))
                            {
                                return vantageKey?.GetValue("DisplayVersion", "0.0.0.0").ToString() ?? "0.0.0.0";
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Info()?.Invoke("Exception while GetVantageSvcVersion. Msg: " + e.Message);
                }
            }

            // Reached only when both the signed-file path and the fallback threw.
            return "0.0.0.0";
        }
    }
}
