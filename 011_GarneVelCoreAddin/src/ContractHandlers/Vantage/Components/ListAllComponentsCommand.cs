/*
 * Builds a name-to-version map of installed components and returns it as JSON. The main service's
 * version comes from the file named by its registry ImagePath. Addins contribute the name and
 * version from each AddinManifest.xml found under the shared addins folder. When the
 * ImControllerService image can be versioned, that service and every *Plugin.dll and *Package.dll
 * under its plugins folder are added by file version. Later entries with the same name overwrite
 * earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.ServiceProcess;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.Vantage.Components
{
    public static class ListAllComponentsCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback)
        {
            var components = GetVantageServiceComponents();
            GetImcComponentsInfo(components);
            return new Response
            {
                Payload = SerializeUtil.ToJson(components)
            };
        }

        private static Dictionary<string, string> GetVantageServiceComponents()
        {
            // The service entry is added even when no version is found, in which case its value is
            // null.
            var components = new Dictionary<string, string>
            {
                {
                    "GarneVelService",
                    GetServiceVersion("GarneVelService")?.ToString()
                }
            };

            var root = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                         @"\Evritra\Vantage\Addins");

            // This scan has no try/catch, so a missing addins folder or an unreadable manifest
            // propagates out of Handle.
            var files = root.GetFiles("AddinManifest.xml", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                var manifest = AddinManifest.FromXml(File.ReadAllText(file.FullName));
                components[manifest.Name] = manifest.Version;
            }

            return components;
        }

        private static void GetImcComponentsInfo(Dictionary<string, string> dict)
        {
            try
            {
                // Without a version for the controller service, none of its plugins are listed.
                if (GetServiceVersion("ImControllerService") == null)
                {
                    return;
                }
                dict["ImControllerService"] = GetServiceVersion("ImControllerService").ToString();

                var root = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                            @"\Evritra\ImController\Plugins");

                var files = root.GetFiles("*Plugin.dll", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    // Example: a file named FooPlugin.dll becomes the key "FooPlugin", and its
                    // value is null if the file version can't be read.
                    var name = file.Name.Replace(".dll", string.Empty);
                    var version = GetFileVersion(file.FullName)?.ToString();
                    dict[name] = version;
                }

                files = root.GetFiles("*Package.dll", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    var name = file.Name.Replace(".dll", string.Empty);
                    var version = GetFileVersion(file.FullName)?.ToString();
                    dict[name] = version;
                }

            }
            catch (Exception ex)
            {
                // Any failure is only logged, and entries added before it remain in the map.
                LogUtil.Logger.Error(ex.Message);
            }

        }

        private static Version GetServiceVersion(string serviceName)
        {
            var imagePath = Device.Registry.QueryValue(
                $@"HKLM\SYSTEM\CurrentControlSet\Services\{serviceName}", "ImagePath", true);
            return GetFileVersion(imagePath);
        }

        private static Version GetFileVersion(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    return null;
                }

                // Example: a quoted ImagePath such as "%ProgramFiles%\App\svc.exe" is expanded and
                // unquoted to a plain path. A path followed by arguments fails the existence check
                // and yields null.
                filePath = Environment.ExpandEnvironmentVariables(filePath);
                filePath = filePath.Replace("\"", string.Empty);
                if (!File.Exists(filePath))
                {
                    LogUtil.Logger.Info("file: " + filePath + " not exist.");
                    return null;
                }

                var fileInfo = FileVersionInfo.GetVersionInfo(filePath);
                LogUtil.Logger.Info("GetFileVersion: " + filePath + " version: " + fileInfo.FileMajorPart
                                    + @"." + fileInfo.FileMinorPart + @"." + fileInfo.FileBuildPart + @"." +
                                    fileInfo.FilePrivatePart);
                // Builds a four-part version from the file-version fields, for example 1.2.3.4.
                // Every failure path returns null instead of throwing.
                return new Version(fileInfo.FileMajorPart, fileInfo.FileMinorPart, fileInfo.FileBuildPart, fileInfo.FilePrivatePart);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception while GetFileVersion: " + filePath + ", ErrMsg: " + ex.Message);
            }

            return null;
        }
    }
}
