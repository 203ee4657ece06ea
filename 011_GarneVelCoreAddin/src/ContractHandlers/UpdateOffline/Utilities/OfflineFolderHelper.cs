/*
 * Finds the folder that holds a client's offline zip packages. GetForClient looks up the client in
 * settings loaded once. It resolves the install location from a packaged app, an add-in manifest
 * or uninstall registry entries, preferring them in that order. It then searches that location for
 * a folder named offline that contains a zip file.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.Management.Deployment;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    using Evritra.VantageService.Utilities.Addin;
    using Microsoft.Win32;

    internal class OfflineFolderHelper
    {
        /// <summary>
        /// Built once when the class is first used and keyed by lowercased id, so later changes to
        /// the cloud settings are not seen. Ids must be non-null and unique ignoring case for
        /// ToDictionary to succeed, and null settings leave the map null.
        /// </summary>
        private static readonly Dictionary<string, ClientInfo> SupportedClients = UpdateScheduler.GetClientsCloudSettings()?.ToDictionary(it => it.Id.ToLowerInvariant());

        private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        public static string GetForClient(string clientId)
        {
            try
            {
                // The lookup is case-sensitive against lowercased keys, so callers must pass a
                // lowercased id; unknown ids and a null map return null.
                if (SupportedClients?.ContainsKey(clientId) != true)
                {
                    return null;
                }

                var clientInfo = SupportedClients[clientId];
                // Only the first non-null source is tried, so a client with a package family name
                // never falls back to its add-in or uninstall keys, even when that lookup finds
                // nothing.
                if (clientInfo.PackageFamilyName != null)
                {
                    return GetOfflineFolderPath(GetUwpInstallLocation(clientInfo.PackageFamilyName));
                }
                if (clientInfo.AddinName != null)
                {
                    return GetOfflineFolderPath(GetAddinInstallLocation(clientInfo.AddinName));
                }
                if (clientInfo.UninstallKeys != null)
                {
                    return GetOfflineFolderPath(GetWin32AppInstallLocation(clientInfo.UninstallKeys));
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Failed to get offline folder, error:{ex.Message}");
            }
            return null;
        }

        private static string GetAddinInstallLocation(string addinName)
        {
            try
            {
                var addinManifestFile = VantageConfigUtil.AddinRootFolder + "\\" + addinName + "\\AddinManifest.xml";
                if (File.Exists(addinManifestFile))
                {
                    var addinManifest = AddinManifest.FromXml(File.ReadAllText(addinManifestFile));
                    // For example, add-in Foo whose manifest has version 2.1.0 resolves to the
                    // add-in root folder followed by Foo\2.1.0. A missing manifest or a read error
                    // gives null.
                    var addinFolder = VantageConfigUtil.AddinRootFolder + "\\" + addinName + "\\" + addinManifest.Version;
                    return addinFolder;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }

            return null;
        }

        private static string GetUwpInstallLocation(string packageFamilyName)
        {
            var packageManager = new PackageManager();
            var packages = packageManager.FindPackages(packageFamilyName);
            // Returns the first package whose install location can be read; a package that throws
            // is logged and the next one is tried.
            foreach (var package in packages)
            {
                try
                {
                    return package.InstalledLocation.Path;
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn(ex.Message);
                }
            }

            return null;
        }

        private static string GetWin32AppInstallLocation(string[] clientUninstallKeys)
        {
            string result;
            // Searched in order: the 32-bit view of the machine uninstall key, then its 64-bit
            // view, then each hive under HKEY_USERS, stopping at the first non-null location.
            using (var localMachineX32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (var uninstallKey = localMachineX32.OpenSubKey(UninstallKeyPath))
                {
                    result = QueryInstallLocation(uninstallKey, clientUninstallKeys);
                    if (result != null) return result;
                }
            }

            using (var localMachineX64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var uninstallKey = localMachineX64.OpenSubKey(UninstallKeyPath))
                {
                    result = QueryInstallLocation(uninstallKey, clientUninstallKeys);
                    if (result != null) return result;
                }
            }

            using (var usersKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            {
                // Hives without an uninstall key are passed over, since QueryInstallLocation
                // returns null for a null key.
                foreach (var key in usersKey.GetSubKeyNames())
                {
                    using (var subKey = usersKey.OpenSubKey(key))
                    {
                        if (subKey != null)
                        {
                            using (var uninstallKey = subKey.OpenSubKey(UninstallKeyPath))
                            {
                                result = QueryInstallLocation(uninstallKey, clientUninstallKeys);
                                if (result != null) return result;
                            }
                        }
                    }
                }
            }

            return result;
        }

        private static string QueryInstallLocation(RegistryKey uninstallKey, string[] clientUninstallKeys)
        {
            if (uninstallKey == null) return null;

            // The first listed key that exists decides the result. If it has no InstallLocation
            // value, null is returned without trying later keys.
            foreach (var keyName in clientUninstallKeys)
            {
                using (var clientKey = uninstallKey.OpenSubKey(keyName))
                {
                    if (clientKey == null) continue;
                    var installLocation = clientKey.GetValue("InstallLocation")?.ToString();
                    return installLocation;
                }
            }

            return null;
        }

        private static string GetOfflineFolderPath(string installLocation)
        {
            try
            {
                if (installLocation != null)
                {
                    // Searches every depth for directories named offline. If A\offline holds no
                    // zip and B\offline holds one, B\offline is returned.
                    var offlineFolders = Directory.GetDirectories(installLocation, "offline", SearchOption.AllDirectories);
                    if (offlineFolders.Any())
                    {
                        return offlineFolders.FirstOrDefault(dir => System.IO.Directory.GetFiles(dir, "*.zip").Any());
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to get offlineFolder,exception:" + ex.Message + ".");
            }
            return null;
        }
    }
}
