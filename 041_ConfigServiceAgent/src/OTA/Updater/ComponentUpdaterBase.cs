/*
 * Holds the shared update sequence for a component: decide, download, extract, validate and
 * record. DoUpdate first tries an incremental update from a delta package built on the installed
 * version, falls back to the full package, and then asks the subclass to write its maintenance
 * record. Subclass constructors set the URL base, save path, current version and current package
 * folder. Subclasses also supply the extraction, load-check and record steps. Packages are
 * downloaded with a hash check and extracted only when CvHelper accepts the cab; deltas are then
 * patched, and the result is validated before the cab is deleted.
 */
using System;
using System.IO;
using System.Linq;
using GarneVel.ConfigService;
using GarneVel.Utilities.CVHelper;
using GarneVel.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.CabUtil;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.LogUtil;

namespace ConfigServiceAgent.OTA.Updater
{
    internal abstract class ComponentUpdaterBase
    {
        protected readonly UpdateComponent UpdateComponentInfo;
        /// <summary>
        /// Shared staging root under the service config folder, used by every component.
        /// </summary>
        public static readonly string UpdateTempFolder = VantageConfigUtil.ServiceConfigRoot + @"\Update\";

        protected readonly Version TargetVersion;
        protected string PackagesUrlBase;
        protected Version CurrentVersion;
        protected string PackageCabSavePath;
        protected string CurrentPackageDir;

        protected abstract bool ExtractPackages(bool isIncremental = false);
        protected abstract bool CanLoad(string installationPath);
        protected abstract bool GenerateMaintainRecords();
        /// <summary>
        /// One static id for the process, shared by all updaters, which tags their log lines.
        /// </summary>
        public static string Uuid { get; set; } = Guid.NewGuid().ToString();

        protected ComponentUpdaterBase(UpdateComponent updateComponent)
        {
            UpdateComponentInfo = updateComponent;
            // Throws if the component's version string cannot be parsed.
            TargetVersion = new Version(UpdateComponentInfo.Version);
        }

        public string Name => UpdateComponentInfo.Name;

        public bool DoUpdate()
        {
            // A failure at either step of the incremental attempt falls through to the full
            // update; the record is written only after one of them succeeds.
            return (DoIncrementalUpdate() || DoFullUpdate()) && GenerateMaintainRecords();
        }


        public virtual bool NeedUpdate()
        {

            var targetVersion = new Version(UpdateComponentInfo.Version);
            Logger.Trace($"TargetVersion:{targetVersion}, CurrentVersion:{CurrentVersion}, isRollback:{UpdateComponentInfo.IsRollback}.");

            var result = false;
            // A current package that fails validation always needs an update, without the version
            // or rollback checks.
            if (!PackageValidator.ValidatePackage(CurrentPackageDir))
            {
                //skip rollback check if package validation failed
                result = true;
            }
            else if (targetVersion > CurrentVersion)
            {
                result = true;
            }
            else if (UpdateComponentInfo.IsRollback && targetVersion < CurrentVersion)
            {
                Logger.Info(string.Format("ServiceUpdate-{0}:Rollback is {1} from {2} to {3}", Uuid, UpdateComponentInfo.Name, CurrentVersion, targetVersion));
                result = true;
            }
            // The current package is released after the check, whichever branch was taken.
            PackageValidator.ReleasePackage(CurrentPackageDir);
            return result;
        }

        protected static bool ValidatePackage(string destinationPath)
        {
            try
            {
                PackageValidator.ValidatePackageFolder(destinationPath, false);
                return true;
            }
            catch (FileBlockedException fbe)
            {
                Logger.Warn(fbe.Message);
                // A blocked file marks the add-in at that folder as blocked, and NeedUpdate
                // consults that list on later passes.
                BlockedAddinsManager.TryAddBlockedAddin(destinationPath);
            }
            catch (Exception e)
            {
                Logger.Warn("exception during ValidatePackage " + e.Message);
            }
            return false;
        }

        protected static bool ExtractCab(string sourcePath, string destinationPath)
        {
            try
            {
                // The cab is rejected before anything on disk changes if CvHelper does not accept
                // it.
                if (!CvHelper.IsAssemblyTrusted(sourcePath, out var message))
                {
                    Logger.Debug(message);
                    return false;
                }
                try
                {
                    // Any file or folder already at the destination is removed first; failures
                    // here are ignored and unpacking goes ahead.
                    if (File.Exists(destinationPath))
                    {
                        File.Delete(destinationPath);
                    }
                    else if (Directory.Exists(destinationPath))
                    {
                        Directory.Delete(destinationPath, true);
                    }
                }
                catch
                {//best efforts
                }
                FileSystemUtil.SystemSecureFolder.CreateFolder(destinationPath);
                using (var cab = new Cab(sourcePath))
                {
                    {
                        if (!cab.UnPack(destinationPath))
                        {
                            return false;
                        }

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"ServiceUpdate-{Uuid}:Failed to extract package from the " + sourcePath + " to " + destinationPath + ":" + e.Message);
            }
            return false;
        }

        protected bool DoIncrementalUpdate()
        {
            return DownloadPackages(true) && ExtractPackages(true);
        }

        protected bool DoFullUpdate()
        {
            return DownloadPackages() && ExtractPackages();
        }

        protected virtual bool DownloadPackages(bool isIncremental = false)
        {
            Logger.Info($"ServiceUpdate-{Uuid}:Start download package of " + UpdateComponentInfo.Name + "...");
            var url = PackagesUrlBase + "/" + UpdateComponentInfo.File;
            var hash = UpdateComponentInfo.Hash;
            if (isIncremental)
            {
                if (BlockedAddinsManager.IsAddinBlocked(Name, CurrentVersion))
                {
                    return false;
                }
                var deltaPackage = UpdateComponentInfo.DeltaPackages?.FirstOrDefault(it => new Version(it.BaseVersion) == CurrentVersion);
                if (deltaPackage == null)
                {
                    Logger.Info($"ServiceUpdate-{Uuid}:No incremental package for" + UpdateComponentInfo.Name + " detected!");
                    return false;
                }
                Logger.Info($"ServiceUpdate-{Uuid}:Start to do incremental update.");
                url = PackagesUrlBase + "/" + deltaPackage.FileName;
                hash = deltaPackage.Hash;
                Logger.Info($"ServiceUpdate-{Uuid}:Downloading patch package:{url}.");
            }

            // The delta and the full package are both saved to the same PackageCabSavePath.
            if (!HttpHelper.Download(url, PackageCabSavePath, hash))
            {
                Logger.Warn($"ServiceUpdate-{Uuid}:Failed to download package from " + PackageCabSavePath);
                return false;
            }
            Logger.Info($"ServiceUpdate-{Uuid}: Download package finished!");
            return true;
        }

        protected bool ExtractPackage(string installationPath, string currentInstallationPath, bool isIncremental)
        {
            Logger.Info($"ServiceUpdate-{Uuid}:Start extract package cab file...");
            try
            {
                // A target folder that already validates and loads is kept as it is, and the cab
                // is left in place.
                if (PackageValidator.ValidatePackage(installationPath) && CanLoad(installationPath))
                {
                    return true;
                }
                if (!ExtractCab(PackageCabSavePath, installationPath))
                {
                    return false;
                }

                if (isIncremental)
                {
                    Logger.Info($"ServiceUpdate-{Uuid}:Find patch package.");
                    // The installed version folder is the source, and the extracted folder is both
                    // the patch input and the output.
                    if (!BinaryPatchHelper.Apply(currentInstallationPath, installationPath))
                    {
                        Logger.Warn($"ServiceUpdate-{Uuid}:Failed to apply the patch files.");
                        return false;
                    }
                    
                }

                if (!ValidatePackage(installationPath))
                {
                    Logger.Error($"ServiceUpdate-{Uuid}:package files are corrupted after extract!!!!:{installationPath}");
                    return false;
                }
            }
            catch (Exception e)
            {
                // After an exception the extraction is reported as failed and the cab is kept.
                Logger.Warn($"ServiceUpdate-{Uuid}:Exception during Extracting svc:" + e.Message);
                return false;
            }

            try
            {
                // The cab is deleted only after validation succeeds; if the delete throws, the
                // result is false even though the files are in place.
                File.Delete(PackageCabSavePath);
                Logger.Info($"ServiceUpdate-{Uuid}:Extract finished.");
                return true;
            }
            catch (Exception e)
            {
                Logger.Debug(e.Message);
            }
            return false;
        }
    }
}
