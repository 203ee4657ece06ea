/*
 * Builds the name/version list reported to metrics. It holds the service's own version, the
 * add-ins SubscriptionManager knows, ImControllerService with its plugin and package DLLs, a fixed
 * set of UWP packages and a fixed set of Win32 app identifiers. Each source helper catches its own
 * exceptions and returns whatever it collected, so one failing source does not drop the others.
 * UWP and Win32 entries without a version are left out, but ImControllerService entries are added
 * even when their version is null. ServiceInitializer and UpdateAgent call GetComponentsInfo after
 * their waits end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GarneVel.ConfigService;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.Jsonlogic.Model.VersionUtil;
using VantageComponent = GarneVel.ConfigService.Metrics.VantageComponent;

namespace Evritra.VantageService.ConfigServiceAgent
{
    internal class SystemComponentsInfoHelper
    {
        /// <summary>
        /// Entries are appended in a fixed order: the service first, then add-ins, ImController
        /// items, UWP apps and Win32 apps. If version detection or add-in enumeration throws, the
        /// returned array holds only the entries added before the failure.
        /// </summary>
        internal static VantageComponent[] GetComponentsInfo()
        {
            var list = new List<VantageComponent>();
            try
            {
                var vantageServiceVersion = VantageSvcVersionDetector.GetVantageSvcVersion();

                list.Add(new VantageComponent
                {
                    Name = "VantageService",
                    Version = vantageServiceVersion
                });

                list.AddRange(SubscriptionManager.GetAllAddins().Select(x => new VantageComponent { Name = x.Name, Version = x.Version }));
                list.AddRange(GetImcComponentsInfo());
                list.AddRange(GetUwpVersions());
                list.AddRange(GetWin32AppVersions());
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while GetComponentsInfo. ErrMsg: {ex.Message}");
            }

            return list.ToArray();
        }

        private static List<VantageComponent> GetWin32AppVersions()
        {
            var VantageComponent = new List<VantageComponent>();
            try
            {
                // Keys are the names reported to metrics. Values are the identifiers passed to
                // CachedWin32AppModel.GetAppVersion. Dictionary.Add throws on a repeated key, so
                // the keys must stay distinct.
                var win32AppsMap = new Dictionary<string, string>();
                win32AppsMap.Add("Baiying_000", "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB000}_is1");
                win32AppsMap.Add("Baiying_001", "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB001}_is1");
                win32AppsMap.Add("Baiying_002", "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB002}_is1");
                win32AppsMap.Add("Baiying_5A9", "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB5A9}_is1");
                win32AppsMap.Add("BaiyingCommercial", "{1A3C2D55-5EB6-4F93-83B8-8D3058C31789}_is1");
                win32AppsMap.Add("LegionSpace", "LegionSpace");

                var win32AppVersionUtil = new CachedWin32AppModel();

                foreach (var it in win32AppsMap)
                {
                    var appVersion = win32AppVersionUtil.GetAppVersion(it.Value);
                    // Apps that return a null or empty version are treated as absent and not
                    // reported.
                    if (!string.IsNullOrEmpty(appVersion))
                    {
                        VantageComponent.Add(new VantageComponent { Name = it.Key, Version = appVersion });
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, but apps already found are still returned.
                LogUtil.Logger.Error(ex.Message);
            }

            return VantageComponent;
        }

        private static List<VantageComponent> GetUwpVersions()
        {
            var VantageComponent = new List<VantageComponent>();
            try
            {
                // Maps the reported name to the package identifier passed to
                // UapAppModel.GetAppxVersion.
                var uwpAppsMap = new Dictionary<string, string>();
                uwpAppsMap.Add("Evritra Vantage", "E046963F.EvritraCompanion_k1h2ywk1493x8");
                uwpAppsMap.Add("Commercial Vantage", "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8");
                uwpAppsMap.Add("Evritra Vantage Beta", "E046963F.EvritraCompanionBeta_k1h2ywk1493x8");

                var uwpVersionUtil = new UapAppModel();

                foreach (var it in uwpAppsMap)
                {
                    var uwpVersion = uwpVersionUtil.GetAppxVersion(it.Value);
                    // Packages with no version are skipped, so uninstalled packages produce no
                    // entry.
                    if (!string.IsNullOrEmpty(uwpVersion))
                    {
                        VantageComponent.Add(new VantageComponent { Name = it.Key, Version = uwpVersion });
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }

            return VantageComponent;
        }

        private static List<VantageComponent> GetImcComponentsInfo()
        {
            var lstComponents = new List<VantageComponent>();
            try
            {
                var command = Device.Registry.QueryValue($"HKLM\\SYSTEM\\CurrentControlSet\\Services\\ImControllerService", "ImagePath", true);
                // Without an ImagePath value, neither the service entry nor any plugin entry is
                // reported.
                if (command == null)
                {
                    LogUtil.Logger.Info("ImControllerService ImagePath is null.");
                    return lstComponents;
                }

                lstComponents.Add(new VantageComponent
                {
                    Name = "ImControllerService",
                    Version = GetFileVersion(command)?.ToString()
                });
                // Keyed by file name without ".dll". A file name found in several subfolders
                // yields one entry, holding the version of the last file enumerated.
                var pluginVersions = new Dictionary<string, string>();
                // Resolves to the Plugins folder under the machine-wide common application data
                // directory.
                var folder = $"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\\Evritra\\ImController\\Plugins";
                var pluginsDir = new DirectoryInfo(folder);
                // A missing folder still returns the ImControllerService entry added above.
                if(!pluginsDir.Exists)
                {
                    LogUtil.Logger.Info($"Plugins directory does not exist: {pluginsDir.FullName}");
                    return lstComponents;
                }

                // AllDirectories searches every subfolder. The pattern matches any file name
                // ending in Plugin.dll.
                var fileInfos = pluginsDir.GetFiles("*Plugin.dll", SearchOption.AllDirectories);
                foreach (var fileInfo in fileInfos)
                {
                    // Replace removes every ".dll" occurrence, so "AudioPlugin.dll" becomes
                    // "AudioPlugin".
                    string pluginName = fileInfo.Name.Replace(".dll", string.Empty);
                    string version = GetFileVersion(fileInfo.FullName)?.ToString();
                    pluginVersions[pluginName] = version;
                }

                var packageFileInfos = pluginsDir.GetFiles("*Package.dll", SearchOption.AllDirectories);
                foreach (var fileInfo in packageFileInfos)
                {
                    string packageName = fileInfo.Name.Replace(".dll", string.Empty);
                    string version = GetFileVersion(fileInfo.FullName)?.ToString();
                    pluginVersions[packageName] = version;
                }

                // Plugin and package entries follow the ImControllerService entry, in dictionary
                // enumeration order.
                lstComponents.AddRange(pluginVersions.Select(it => new VantageComponent { Name = it.Key, Version = it.Value }));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }

            return lstComponents;
        }

        /// <summary>
        /// Returns null for an empty path, a file that does not exist, or any exception; each case
        /// is logged at Info level rather than thrown.
        /// </summary>
        private static Version GetFileVersion(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    return null;
                }

                // Expands tokens such as %SystemRoot%, which registry ImagePath values often
                // contain, before the existence check.
                filePath = Environment.ExpandEnvironmentVariables(filePath);
                if (!File.Exists(filePath))
                {
                    LogUtil.Logger.Info($"file: {filePath} not exist.");
                    return null;
                }

                var info = FileVersionInfo.GetVersionInfo(filePath);
                LogUtil.Logger.Info($"GetFileVersion: {filePath} version: {info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}");
                // Built from the four file-version parts, for example 10.2.3.4. A file without
                // version information yields 0.0.0.0.
                return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"Exception while GetFileVersion: {filePath}, ErrMsg: {ex.Message}");
            }

            return null;
        }
    }
}
