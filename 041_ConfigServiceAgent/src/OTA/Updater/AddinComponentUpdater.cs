/*
 * Updates a single add-in. It works out the installed version from the add-in's manifest, decides
 * whether an update is needed, and then downloads, unpacks and registers the new version under the
 * add-in root. The base class runs the sequence. These overrides add the manifest download,
 * catalog installation, a State file in the temp folder that records the stage reached, and
 * removal of stale cabs. Blocked versions reported by BlockedAddinsManager take precedence over
 * the usual version comparison.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GarneVel.ConfigService;
using GarneVel.Utilities.CVHelper;
using GarneVel.Utilities.CVHelper.Catalog;
using GarneVel.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;

namespace ConfigServiceAgent.OTA.Updater
{
    internal class AddinComponentUpdater: ComponentUpdaterBase
    {
        /// <summary>
        /// Matches a cab name such as FooAddin.1.2.3.4.cab; only cabs of this shape are ever
        /// removed by CleanupPreviousUpdates.
        /// </summary>
        private const string AddinCabRegex = @".+Addin\.\d+\.\d+\.\d+\.\d+\.cab";
        private static readonly string AddinFolder = VantageConfigUtil.AddinRootFolder + @"\";
        private readonly string _manifestPath;

        public AddinComponentUpdater(UpdateComponent updateComponentInfo, string packagesUrlBase): base(updateComponentInfo)
        {
            // Packages are looked up under /Addins/{name}/{target version}, and the cab is staged
            // under Addins\{name} in the update temp folder.
            PackagesUrlBase = packagesUrlBase + "/Addins/" + UpdateComponentInfo.Name + "/" + UpdateComponentInfo.Version;
            PackageCabSavePath = UpdateTempFolder + @"Addins\" + updateComponentInfo.Name + @"\" + updateComponentInfo.File;
            _manifestPath = $@"{AddinFolder}\{UpdateComponentInfo.Name}\AddinManifest.xml";
            CurrentVersion = GetAddinVersion(_manifestPath);
            CurrentPackageDir = $@"{AddinFolder}\{UpdateComponentInfo.Name}\{CurrentVersion}\";

        }

        public override bool NeedUpdate()
        {
            if (BlockedAddinsManager.IsAddinBlocked(Name, CurrentVersion))
            {
                return TargetVersion > CurrentVersion && !BlockedAddinsManager.IsAddinBlocked(Name, TargetVersion);
            }
            if (BlockedAddinsManager.IsAddinBlocked(Name, TargetVersion))
            {
                return false;
            }
            // A same-version reinstall happens when the installed manifest no longer matches
            // ManifestHash; otherwise the base version rules decide.
            var result = TargetVersion == CurrentVersion && !CvHelper.CheckFileHash(_manifestPath, UpdateComponentInfo.ManifestHash);
            result = result || base.NeedUpdate();
            // With no update needed, the whole staging folder for this add-in is removed; with an
            // update, the folder stays but cabs of other versions are dropped.
            CleanupPreviousUpdates(!result);
            return result;
        }

        protected override bool DownloadPackages(bool isIncremental = false)
        {
            UpdateMaintainRecord("downloading");
            Logger.Info($"ServiceUpdate-{Uuid}:Start download Addin packages...");
            var url = PackagesUrlBase + "/AddinManifest.xml";
            var saveFileName = UpdateTempFolder + @"Addins\" + UpdateComponentInfo.Name + @"\AddinManifest.xml";
            var hash = UpdateComponentInfo.ManifestHash;
            // The manifest is fetched on both the incremental and the full attempt and checked
            // against ManifestHash; a failure aborts that attempt.
            if (!HttpHelper.Download(url, saveFileName, hash))
            {
                Logger.Warn($"ServiceUpdate-{Uuid}:Failed to Download AddinManifest from " + url);
                return false;
            }

            var installPath = $@"{AddinFolder}\{UpdateComponentInfo.Name}\{UpdateComponentInfo.Version}\";
            // If the target version folder is already present, valid and loadable, the cab
            // download is skipped; ExtractPackage then returns early for the same reason.
            if (PackageValidator.ValidatePackage(installPath) && CanLoad(installPath))
            {
                return true;
            }
            return base.DownloadPackages(isIncremental);
        }

        protected override bool ExtractPackages(bool isIncremental = false)
        {
            UpdateMaintainRecord("extracting");
            Logger.Info($"ServiceUpdate-{Uuid}:Start extract addin cab file...");
            var installPath = $@"{AddinFolder}\{UpdateComponentInfo.Name}\{UpdateComponentInfo.Version}\";
            // The current version's folder is the base that an incremental patch is applied
            // against.
            var currentInstallPath = $@"{AddinFolder}\{UpdateComponentInfo.Name}\{CurrentVersion}\";
            if (!ExtractPackage(installPath, currentInstallPath, isIncremental))
            {
                return false;
            }
            // Each extracted *Addin.cat catalog is installed before the manifest is copied.
            var cats = Directory.GetFiles(installPath, "*Addin.cat");
            foreach (var cat in cats)
            {
                AddinCatalogHelper.InstallAddinCatalog(new FileInfo(cat));
            }
            // The new manifest is copied as AddinManifest_.xml beside the live AddinManifest.xml
            // rather than over it.
            return CopyAddinManifest();
        }

        protected override bool CanLoad(string installationPath)
        {
            var assemblyPath = Path.Combine(installationPath, UpdateComponentInfo.Name + ".dll");
            return PackageValidator.CanLoadAssembly(assemblyPath);
        }

        protected override bool GenerateMaintainRecords()
        {
            // Writes ready as the final stage once download and extraction have succeeded.
            return UpdateMaintainRecord("ready");
        }

        /// <summary>
        /// Overwrites the State file with the stage name, creating its folder first; any exception
        /// is logged and turns into false.
        /// </summary>
        protected bool UpdateMaintainRecord(string state)
        {
            try
            {
                var path = UpdateTempFolder + @"Addins\" + UpdateComponentInfo.Name + @"\State";
                var fileInfo = new FileInfo(path);
                if (!fileInfo.Exists)
                {
                    fileInfo.Directory?.Create();
                }
                File.WriteAllText(fileInfo.FullName, state);
                return true;
            }
            catch (Exception unknownException)
            {
                Logger.Warn("failed to GenerateMaintainRecord " + unknownException.Message);
            }

            return false;
        }
        
        protected void CleanupPreviousUpdates(bool allMatches)
        {
            try
            {
                var di = new DirectoryInfo(UpdateTempFolder + @"\Addins\" + UpdateComponentInfo.Name);
                if (!di.Exists)
                {
                    return;
                }

                if (allMatches)
                {
                    di.Delete(true);
                    return;
                }

                var installers = di.GetFiles("*.cab");
                foreach (var installer in installers)
                {
                    // Cabs that do not match the pattern, and cabs whose name contains the target
                    // version, are kept.
                    if (!Regex.IsMatch(installer.Name, AddinCabRegex) ||
                        installer.Name.Contains(UpdateComponentInfo.Version))
                    {
                        continue;
                    }
                    File.Delete(installer.FullName);
                }
            }
            catch (Exception e)
            {
                Logger.Debug("Exception while cleanup " + e.Message);
            }
        }

        private static Version GetAddinVersion(string manifestPath)
        {
            try
            {
                if (File.Exists(manifestPath))
                {
                    var manifestContent = File.ReadAllText(manifestPath);
                    var manifest = AddinManifest.FromXml(manifestContent);
                    return new Version(manifest.Version);
                }
            }
            catch (Exception e)
            {
                Logger.Info("Not able to parse manifest," + e.Message);
            }

            //by default
            return new Version("0.0.0.0");
        }

        private bool CopyAddinManifest()
        {
            var xmlPath = UpdateTempFolder + @"Addins\" + UpdateComponentInfo.Name + @"\AddinManifest.xml";
            var destPath = $@"{AddinFolder}\{UpdateComponentInfo.Name}\AddinManifest_.xml";
            return GarneVel.SetupUtility.Utilities.FileUtil.Copy(xmlPath, destPath);
        }
    }
}
