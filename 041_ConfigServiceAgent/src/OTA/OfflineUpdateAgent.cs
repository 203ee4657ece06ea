/*
 * Applies addin and service updates from packages in the local offline folder, overriding the
 * online agent's per-component update steps. The constructor indexes every .7z archive there and
 * keeps, for each addin name, the highest version found and the archive that holds it. UpdateAddin
 * compares that version with the installed manifest, extracts only that addin, copies its version
 * folder into the addin root, stages its manifest and hands the result to the addin updater.
 * UpdateService picks the newest service cab in the folder. CleanUp removes the offline folder
 * once the run is done.
 */
using GarneVel.ConfigService.ConfigService;
using GarneVel.ConfigService.ConfigService.Entity;
using GarneVel.SetupUtility.Helpers;
using GarneVel.SetupUtility.Utilities;
using GarneVel.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ConfigServiceAgent.OTA.Updater;

namespace ConfigServiceAgent.OTA
{
    public class OfflineUpdateAgent : OnlineUpdateAgent
    {
        /// <summary>
        /// Addin name mapped to the highest version seen and the archive that contains it.
        /// </summary>
        private readonly Dictionary<string, (Version, string)> _offlineCandidates = new Dictionary<string, (Version, string)>();

        public OfflineUpdateAgent(Dictionary<string, AbRollOutComponent> subscription, string secondaryServerUrl) : 
            base(subscription, secondaryServerUrl)
        {
            // A missing folder makes the constructor throw, so no offline agent is created.
            if (!Directory.Exists(OfflineUpdateHelper.OfflineUpdateDir))
            {
                Logger.Error("Offline source directory not found: " + OfflineUpdateHelper.OfflineUpdateDir);
                throw new Exception("Offline source directory not found: " + OfflineUpdateHelper.OfflineUpdateDir);
            }

            // Both patterns expect entries laid out as DirPrefix\name\a.b.c.d\...Addin.dll; the
            // regex form also captures the name and the version.
            var pattern = $@"{OfflineUpdateHelper.DirPrefix}\*\*.*.*.*\*Addin.dll";
            var versionPattern = $"^{OfflineUpdateHelper.DirPrefix}\\\\(?<name>.+)\\\\(?<version>(\\d+\\.){{3}}\\d+)\\\\.+Addin\\.dll$";
            foreach (var archive in Directory.GetFiles(OfflineUpdateHelper.OfflineUpdateDir, "*.7z"))
            {
                UpdateOfflineCandidates(archive, pattern, versionPattern);
            }
        }

        public override void CleanUp()
        {
            DirectoryUtil.TryDeleteDirectory(OfflineUpdateHelper.OfflineUpdateDir, null);
        }

        protected override bool UpdateAddin(AddinManifest addin)
        {
            var name = addin.Name;
            // Addins with no offline package report false and nothing is done for them.
            if (!_offlineCandidates.TryGetValue(name, out var candidate))
            {
                return false;
            }

            var currVersion = GetInstalledVersion(name);
            if (candidate.Item1 <= currVersion)
            {
                // installed version is same or newer, no need to update
                return false;
            }

            Logger.Info($"Found offline update for {name}: {currVersion} -> {candidate.Item1}");
            
            if (!ExtractFile(candidate.Item2, name, out var extractedAddinRoot))
            {
                return false;
            }

            if (!PlaceFilesAccordingly(name, candidate.Item1.ToString(), extractedAddinRoot, out var manifestHash))
            {
                return false;
            }

            // The component points at staged files rather than a downloaded cab: Hash is empty and
            // ManifestHash is the hash of the manifest copied into the temp folder.
            var addinUpdater = new AddinComponentUpdater(new UpdateComponent
            {
                Name = name,
                Version = candidate.Item1.ToString(),
                File = $"{name}.{candidate.Item1}.cab",
                Hash = string.Empty,
                ManifestHash = manifestHash
            }, string.Empty);

            // DoUpdate runs only when NeedUpdate returns true.
            return addinUpdater.NeedUpdate() && addinUpdater.DoUpdate();
        }

        /// <summary>
        /// Only the Name of the passed component is used; the version comes from the cab file name.
        /// </summary>
        protected override bool UpdateService(UpdateComponent service)
        {
            var candidates = Directory.GetFiles(OfflineUpdateHelper.OfflineUpdateDir, "VantageService*.cab");
            if (!(candidates.Any())) return false;
            var pattern = $@"VantageService\.(?<version>(\d+\.){{3}}\d+)\.cab";
            // Ordering by Version compares the parts as numbers, so VantageService.1.10.0.1.cab
            // ranks above VantageService.1.9.0.5.cab even though it sorts lower as a string.
            var offlineposs = candidates.Select(cab => new {cab, match = Regex.Match(Path.GetFileName(cab), pattern)})
                                                                .Where(x => x.match.Success &&
                                                                            Version.TryParse(x.match.Groups["version"].Value, out _))
                                                                .OrderByDescending(x => new Version(x.match.Groups["version"].Value));
            

            var candidate = offlineposs.FirstOrDefault();
            if (candidate == null)
            {
                return false;
            }
            string svcversion = candidate.match.Groups["version"].Value;
            // The cab is copied into the updater's temp folder, and its hash is taken from that
            // copy, which is the file the updater receives.
            var tmpSvcCab = Path.Combine(ComponentUpdaterBase.UpdateTempFolder, Path.GetFileName(candidate.cab));

            try
            {
                Directory.CreateDirectory(ComponentUpdaterBase.UpdateTempFolder);
                File.Copy(candidate.cab, tmpSvcCab, true);

                var serviceUpdater = new ServiceComponentUpdater(new UpdateComponent
                {
                    Name = service.Name,
                    Version = svcversion,
                    File = Path.GetFileName(tmpSvcCab),
                    Hash = CvHelper.GetFileHash(tmpSvcCab),
                }, string.Empty);

                // Each step runs only if the one before it returned true, and the installer helper
                // starts last.
                return serviceUpdater.NeedUpdate() && serviceUpdater.DoUpdate() && serviceUpdater.StartInstallerHelper();
            }
            catch (Exception ex)
            {
                Logger.Error("Error updating service: " + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Copies the extracted version folder to addin root\name\version, then stages the manifest
        /// at the temp folder's Addins\name\AddinManifest.xml and returns the hash of that copy.
        /// The version folder is copied before the manifest is looked for, so a package with no
        /// manifest still leaves its files in the addin root.
        /// </summary>
        private static bool PlaceFilesAccordingly(string addinName, string version, string extractedAddinRoot, out string manifestHash)
        {
            manifestHash = null;
            var extractedAddin = Path.Combine(extractedAddinRoot, version);
            var targetPath = Path.Combine(Path.Combine(VantageConfigUtil.AddinRootFolder, addinName), version);

            if (!DirectoryUtil.CopyFolder(extractedAddin, targetPath))
            {
                Logger.Warn($"Failed to copy offline package for {addinName} to target: {targetPath}");
                return false;
            }

            var tmpManifest = Path.Combine(extractedAddinRoot, "AddinManifest.xml");
            var expectedManifest = Path.Combine(ComponentUpdaterBase.UpdateTempFolder, "Addins", addinName, "AddinManifest.xml");
            if (!File.Exists(tmpManifest))
            {
                Logger.Warn($"AddinManifest.xml not found for {addinName} at {tmpManifest}");
                return false;
            }

            var parentPath = Path.GetDirectoryName(expectedManifest);
            if (string.IsNullOrEmpty(parentPath))
            {
                return false;
            }
            Directory.CreateDirectory(parentPath);
            File.Copy(tmpManifest, expectedManifest, true);

            manifestHash = CvHelper.GetFileHash(expectedManifest);
            return true;
        }

        /// <summary>
        /// Extraction writes the entries under DirPrefix\name into the offline folder, so the addin
        /// root ends up at offline folder\DirPrefix\name, with the manifest at that level and the
        /// files in a version subfolder.
        /// </summary>
        private static bool ExtractFile(string archivePath, string addinName, out string extractedAddinRoot)
        {
            var dirPrefix = OfflineUpdateHelper.DirPrefix + @"\" + addinName;
            Logger.Info($"Extracting {addinName} from {archivePath} with pattern {dirPrefix}");

            if (!UnZipHelper.ExtractSpecificFiles(archivePath, dirPrefix, OfflineUpdateHelper.OfflineUpdateDir))
            {
                Logger.Warn("Failed to extract offline package for " + dirPrefix);
                extractedAddinRoot = null;
                return false;
            }

            extractedAddinRoot = Path.Combine(OfflineUpdateHelper.OfflineUpdateDir, dirPrefix);
            if (!Directory.Exists(extractedAddinRoot))
            {
                Logger.Warn("Extracted path not found: " + extractedAddinRoot);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the manifest in the addin's root folder, not inside a version folder.
        /// </summary>
        private static Version GetInstalledVersion(string addinName)
        {
            var targetManifest = Path.Combine(VantageConfigUtil.AddinRootFolder, addinName, "AddinManifest.xml");
            try
            {
                if (File.Exists(targetManifest))
                {
                    return new Version(AddinManifest.FromXml(File.ReadAllText(targetManifest)).Version);
                }
            }
            catch (Exception ex)
            {
                Logger.Info("Not able to parse manifest," + ex.Message);
            }
            return new Version("0.0.0.0");
        }

        private void UpdateOfflineCandidates(string archive, string pattern, string versionPattern)
        {
            foreach (var file in UnZipHelper.List7ZArchives(archive, pattern))
            {
                var m = Regex.Match(file, versionPattern, RegexOptions.None);
                if (!m.Success)
                {
                    continue;
                }
                var name = m.Groups["name"].Value;
                if (!Version.TryParse(m.Groups["version"].Value, out var version))
                {
                    continue;
                }

                // On a tie the first archive seen is kept, since only a strictly higher version
                // replaces an entry.
                if (!_offlineCandidates.ContainsKey(name) || _offlineCandidates[name].Item1 < version)
                {
                    _offlineCandidates[name] = (version, archive);
                }
            }
        }
    }
}
