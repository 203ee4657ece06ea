/*
 * Checks each client folder under `UpdateManager.AppsLocation` so that only app zips matching
 * signed configuration remain and stay locked. A zip is trusted when its hash equals the one in
 * its trusted sidecar .xml, or when its lower-cased name and hash appear in the folder's trusted
 * subscription.xml. While a zip is being checked, read handles are opened on it and its sidecar.
 * For a trusted zip they are kept in a static map, so the files cannot be changed while open,
 * until `ReleaseLockedFolder` disposes them. An untrusted zip has its link source folder deleted
 * and its links removed. Every file in the folder is then passed to `LinkFileHelper.LockFile`.
 */
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public static class WebAppValidator
    {
        /// <summary>
        /// The key is the full, lower-cased zip path, and the value holds the open read streams for
        /// the zip and its sidecar. `File.OpenRead` shares only reading, so others cannot write or
        /// delete these files while the streams are open.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<FileStream>> TrustedFiles = new ConcurrentDictionary<string, List<FileStream>>();

        /// <summary>
        /// Keys are the lower-cased "name_hash" of an app zip. The map is replaced, not merged, for
        /// each folder that has subscription.xml, and a folder without one keeps the previous
        /// folder's entries.
        /// </summary>
        public static Dictionary<string, Version> LegacyFilesConfig { get; private set; } = new Dictionary<string, Version>();

        public static void ValidateAllFoldersForInstalledClients()
        {
            try
            {
                if (!Directory.Exists(UpdateManager.AppsLocation))
                {
                    return;
                }

                string[] clientsFolders = Directory.GetDirectories(UpdateManager.AppsLocation);
                foreach (var clientFolder in clientsFolders)
                {
                    var subscriptionFile = Path.Combine(clientFolder, "subscription.xml");
                    if (File.Exists(subscriptionFile))
                    {
                        try
                        {
                            // A subscription.xml that fails to load skips the whole folder, so its
                            // zips are neither validated nor locked.
                            LegacyFilesConfig = GetLegacyFilesConfig(subscriptionFile);
                        }
                        catch (Exception e)
                        {
                            LogUtil.Logger.Error(string.Format("Failed to load legacy files config for {0}, ex message: {1}", clientFolder, e));
                            continue;
                        }
                    }
                    // Invalid zips and their links are removed before the remaining files are
                    // locked.
                    ValidateClientWebApps(clientFolder);
                    LockAllLinkFiles(clientFolder);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(string.Format("Failed to get validation folders, ex message: {0}", e));
            }
        }

        /// <summary>
        /// Wraps `ValidateApp`, turning its exception into a logged false.
        /// </summary>
        public static bool ValidateWebApp(string appPath)
        {
            try
            {
                ValidateApp(appPath);
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
            LogUtil.Logger.Warn(appPath + " is invalidated!");
            return false;
        }

        /// <summary>
        /// Disposes the held streams for every file in `dir` that has a map entry. The entries stay
        /// in the map until `ValidateApp` replaces them. A missing `dir` makes `Directory.GetFiles`
        /// throw to the caller.
        /// </summary>
        public static void ReleaseLockedFolder(string dir)
        {
            var appFiles = Directory.GetFiles(dir);
            foreach (var appFile in appFiles)
            {
                var fullPath = Path.GetFullPath(appFile).ToLowerInvariant();
                if (string.IsNullOrEmpty(fullPath) || !TrustedFiles.ContainsKey(fullPath))
                {
                    continue;
                }
                foreach (var sll in TrustedFiles[fullPath])
                {
                    sll.Dispose();
                }
            }
        }

        /// <summary>
        /// Validate if the app is under management.
        /// Locked the file so that the file will not be changed by malware.
        /// </summary>
        /// <param name="appPath"></param>
        /// <exception cref="Exception"></exception>
        public static void ValidateApp(string appPath)
        {
            // Normalized the same way as in `ReleaseLockedFolder`, so both use the same map key.
            appPath = Path.GetFullPath(appPath).ToLowerInvariant();
            if (!File.Exists(appPath))
            {
                throw new Exception("app:" + appPath + " is not exists!");
            }
            var fList = new List<FileStream>();
            var trusted = false;
            // The action runs when the block ends, even when it ends with a throw. If the file is
            // untrusted, the new handles are closed. If it is trusted, the old handles for this
            // path are closed and the new list is stored.
            using (new DisposeAction(() =>
            {
                if (!trusted)
                {
                    foreach (var fileStream in fList)
                    {
                        fileStream.Dispose();
                    }
                    return;
                }
                if (TrustedFiles.TryGetValue(appPath, out var oFileList))
                {
                    foreach (var fileStream in oFileList)
                    {
                        fileStream.Dispose();
                    }
                }
                TrustedFiles[appPath] = fList;
            }))
            {
                // The zip is opened before its hash is taken, so it is already held while it is
                // being checked.
                fList.Add(File.OpenRead(appPath));
                var fileName = Path.GetFileName(appPath);
                var appHash = CvHelper.GetFileHash(appPath);

                var webAppConfig = GetWebAppConfig(appPath, ref fList);
                // The sidecar's `Hash` is lower-cased and compared with the computed hash as an
                // exact string. A missing sidecar gives null and falls through to the legacy
                // check.
                if (webAppConfig?.Hash == appHash)
                {
                    LogUtil.Logger.Info("File : " + appPath + " is validated!");
                    trusted = true;
                }
                else if (LegacyFilesConfig.ContainsKey((fileName + "_" + appHash).ToLowerInvariant()))
                {
                    //Validate old version app
                    LogUtil.Logger.Info("File : " + appPath + " is validated!");
                    trusted = true;
                }
                if (!trusted)
                {
                    // This throw runs the dispose action with `trusted` still false, so no handles
                    // stay open.
                    throw new Exception("app:" + appPath + " is invalidated!");
                }
            }
        }

        /// <summary>
        /// Every file in the folder is passed on, not just the zips.
        /// </summary>
        private static void LockAllLinkFiles(string clientFolder)
        {
            var appFiles = Directory.GetFiles(clientFolder);
            foreach (var appFile in appFiles)
            {
                LogUtil.Logger.Info("Try to lock link file: " + appFile);
                LinkFileHelper.LockFile(appFile);
            }
        }

        private static void ValidateClientWebApps(string clientFolder)
        {
            // Only zips directly in the client folder are checked; subfolders are not searched.
            var apps = Directory.GetFiles(clientFolder, "*.zip", SearchOption.TopDirectoryOnly);
            foreach (var app in apps)
            {
                LogUtil.Logger.Info("Validate App:" + app);
                if (!ValidateWebApp(app))
                {
                    RemoveInvalidFiles(clientFolder, app);
                }
            }
        }

        /// <summary>
        /// Deletes the folder that holds the zip link's source, then the zip link, then the link
        /// for the matching .xml. The first exception stops the remaining steps and is only logged.
        /// </summary>
        private static void RemoveInvalidFiles(string clientFolder, string zipFile)
        {
            try
            {
                var folderToRemove = Path.GetDirectoryName(LinkFileHelper.GetSourceFile(zipFile));
                if (!string.IsNullOrEmpty(folderToRemove) && Directory.Exists(folderToRemove))
                {
                    Directory.Delete(folderToRemove, true);
                }
                LinkFileHelper.RemoveSymbolicLink(zipFile);

                string configFile = Path.Combine(clientFolder, Path.GetFileNameWithoutExtension(zipFile) + ".xml");
                if (File.Exists(configFile))
                {
                    LinkFileHelper.RemoveSymbolicLink(configFile);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while remove invalidated files, " + e.Message);
            }
        }

        /// <summary>
        /// Throws when the file's signature check fails; the caller logs it and skips that folder.
        /// </summary>
        private static Dictionary<string, Version> GetLegacyFilesConfig(string subscriptionFile)
        {
            // A missing file gives an empty map. An untrusted file throws. A trusted one is
            // parsed, and its subscriptions are turned into the name_hash map by
            // `GetAllSubscriptions`.
            LogUtil.Logger.Info("Validate Legacy Files.");
            if (!File.Exists(subscriptionFile))
            {
                return new Dictionary<string, Version>();
            }
            var subscriptionPayload = File.ReadAllText(subscriptionFile);
            if (!CvHelper.IsXmlStringTrusted(subscriptionPayload, out var verifyXmlError))
            {
                throw new Exception("subscription not trusted:" + subscriptionPayload + ", " + verifyXmlError);
            }
            return WebAppConfig.FromXml(subscriptionPayload).GetAllSubscriptions();
        }

        /// <summary>
        /// Reads the .xml that shares the zip's base name. If it is missing, null is returned. If
        /// it fails the trust check, this method throws. If it is trusted, a read handle is added
        /// to `fList` before the XML is parsed, so the sidecar is held together with the zip.
        /// </summary>
        private static AppComponent GetWebAppConfig(string appPath, ref List<FileStream> fList)
        {
            string webAppConfigFile = Path.ChangeExtension(appPath, ".xml");
            AppComponent webAppConfig = null;
            if (File.Exists(webAppConfigFile))
            {
                var xml = File.ReadAllText(webAppConfigFile);
                if (!CvHelper.IsXmlStringTrusted(xml, out var verifyXmlError))
                {
                    throw new Exception($"app:{appPath} is invalid!");
                }

                fList.Add(File.OpenRead(webAppConfigFile));
                webAppConfig = Serialization<AppComponent>.FromXml(xml);
            }

            return webAppConfig;
        }
    }
}
