/*
 * Copies update content out of Vantage UWP folders when the service works offline. For each folder
 * it resolves the VantageService sub-directory. It stages a VantageService cab into
 * OfflineUpdateDir when the version in its file name beats the running version. When the Addins
 * cab's file-name date is not older than the known generation time, or a needed addin is absent
 * locally, it unpacks that cab, keeps its addins archive, records the addin names the archive
 * holds and extracts the DirPrefix config files for the caller's callback. Version and generation
 * time are passed by ref, so each folder is judged against the newest values found so far.
 */
using GarneVel.Utilities.CVHelper.Validation;
using GarneVel.SetupUtility.Helpers;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GarneVel.ConfigService.Configurations;
using Path = System.IO.Path;
using GarneVel.SetupUtility.Utilities;

namespace GarneVel.ConfigService.ConfigService
{
    public class OfflineUpdateHelper
    {
        private const string Tag = "[OfflineUpdate]";

        /// <summary>
        /// Staging area for service cabs, the addins archive, extracted config files and the
        /// temporary extraction folders.
        /// </summary>
        public static string OfflineUpdateDir { get; } =
            Path.Combine(VantageConfigUtil.ServiceConfigRoot, "Update", "OfflineUpdate");

        /// <summary>
        /// 选择对应的文件夹路径   "SMode"  或者 "Normal"
        /// </summary>
        public static string DirPrefix { get; } = OsInfo.IsSMode ? "SMode" : "Normal";

        /// <summary>
        /// Offline scenario from upgrade bundle, such as PDR(protect during restore).
        /// Upgrade bundle will pack into ISO or UWP with only services and addins.
        /// Same to online scenario, we will also extract addins from UWPs.
        /// But we can not write files to the installed folder(under Program Files\ModifiableWindowsAapps) because permission.
        /// We can use service's update folder(under ProgramData\AutomatedEvritraSystemUpdatePlugin).
        /// </summary>
        public static void SetupOfflineUpdate(string dir)
        {
            LogUtil.Logger.Info("[OfflineUpdate] SetupOfflineUpdate from dir: " + dir);
            try
            {
                // Searches recursively and takes the first VantageService cab found; that cab's
                // folder becomes the directory passed on.
                var vantageSvcCab = Directory.GetFiles(dir, "VantageService.*.cab", SearchOption.AllDirectories)
                    .FirstOrDefault();
                if (string.IsNullOrEmpty(vantageSvcCab))
                {
                    LogUtil.Logger.Info(
                        $"[OfflineUpdate] No VantageService cab found under {dir}, skipping.");
                    return;
                }

                var vantageUwpDir = Path.GetDirectoryName(vantageSvcCab);
                var svcVer = new Version(VantageSvcVersionDetector.GetVantageSvcVersion());
                // A cab date parsed from yyMMdd can never reach DateTime.MaxValue's date, and no
                // applicable addins are passed. This path therefore can stage the service cab but
                // never extracts addins.
                var genTime = DateTime.MaxValue;
                ExtractOfflineUpdateContents(vantageUwpDir, ref svcVer, ref genTime);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"[OfflineUpdate] SetupOfflineUpdate failed: {e.Message}");
            }
        }

        /// <summary>
        /// For usb stick or creating customized image.
        /// Some UWPs are update to install folder as offline contents (with genTime in Packaging.AppxPublisherCreationDate).
        /// We should extract addins from these UWPs and update the cached config.json if necessary.
        /// </summary>
        public static void ExtractFromVantageUwps(DateTime genTime, string[] applicableAddins, Action<string> cacheExtracted)
        {
            LogUtil.Logger.Info($"{Tag} ExtractFromVantageUwps start. genTime={genTime:yyyy-MM-dd}, applicableAddins=[{string.Join(", ", applicableAddins ?? Array.Empty<string>())}]");
            var svcVersion = new Version(VantageSvcVersionDetector.GetVantageSvcVersion());
            LogUtil.Logger.Info($"{Tag} Current service version: {svcVersion}");

            var vantageUwpDirs = UwpHelper.GetVantageInstalledFolders();
            if (vantageUwpDirs == null || !vantageUwpDirs.Any())
            {
                LogUtil.Logger.Warn("[OfflineUpdate] No Vantage UWP install dirs found.");
                return;
            }

            LogUtil.Logger.Info($"{Tag} Found {vantageUwpDirs.Count()} UWP install dir(s).");
            // svcVersion and genTime carry over between iterations: once one folder stages a newer
            // service cab or extracts addins, later folders must beat that version or reach that
            // date.
            foreach (var dir in vantageUwpDirs)
            {
                ExtractOfflineUpdateContents(dir, ref svcVersion, ref genTime, applicableAddins, cacheExtracted);
            }
        }

        private static void ExtractOfflineUpdateContents(string dir, ref Version currentServiceVersion, ref DateTime genTime,
            string[] applicableAddins = null, Action<string> cacheExtracted = null)
        {
            try
            {
                var vantageServiceDir = ResolveVantageServiceDir(dir);
                if (!Directory.Exists(vantageServiceDir))
                {
                    LogUtil.Logger.Info($"[OfflineUpdate] VantageService dir not found, skipping: {vantageServiceDir}");
                    return;
                }

                LogUtil.Logger.Info($"[OfflineUpdate] Processing dir: {vantageServiceDir}");
                // Runs before the addin checks, so a service cab is staged even when addin
                // extraction is later skipped.
                TryStageServiceCab(vantageServiceDir, ref currentServiceVersion);

                var addinCab = Directory.GetFiles(vantageServiceDir, "Addins.*.cab").FirstOrDefault();
                LogUtil.Logger.Info($"[OfflineUpdate] Addin cab: {addinCab ?? "(not found)"}");

                // A missing Addins cab and a name without the expected date both end here.
                if (!ExtractAddinCabGenDateFromCabName(addinCab, out var cabDate))
                {
                    LogUtil.Logger.Warn($"[OfflineUpdate] Could not parse cab date from: {addinCab ?? "(null)"}, skipping addin extraction.");
                    return;
                }

                LogUtil.Logger.Info($"{Tag} Cab date: {cabDate:yyyy-MM-dd}, current genTime: {genTime:yyyy-MM-dd}");
                var missing = SomeAddinsMissing(applicableAddins);
                LogUtil.Logger.Info($"{Tag} SomeAddinsMissing={missing}, cabDate>=genTime={cabDate.Date >= genTime.Date}");

                // Dates are compared without time of day, and equality counts, so a cab from the
                // same day as genTime is extracted again. genTime is set to the cab date before
                // extraction, so later folders compare against it even if extraction fails.
                if (cabDate.Date >= genTime.Date || missing)
                {
                    LogUtil.Logger.Info($"[OfflineUpdate] Triggering addin cab extraction: {addinCab}");
                    genTime = cabDate;
                    ExtractAndUpdateConfigFromCab(addinCab, cacheExtracted);
                }
                else
                {
                    LogUtil.Logger.Info("[OfflineUpdate] Addin extraction skipped (config is up-to-date and no addins missing).");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"[OfflineUpdate] Failed to process offline update from {dir}: {e.Message}");
            }
        }

        /// <summary>
        /// The caller may pass either the Vantage UWP root (e.g. C:\Program Files\WindowsApps\EvritraCorporation.GarneVel_xxx)
        /// or the VantageService sub-directory directly.
        /// </summary>
        private static string ResolveVantageServiceDir(string dir)
        {
            // The trailing-separator trim and the case-insensitive test apply only to the check;
            // the input is returned as given. A path ending in "VantageService\" comes back
            // unchanged, while a UWP root gets "VantageService" appended.
            return dir.TrimEnd('\\', '/').EndsWith("VantageService", StringComparison.InvariantCultureIgnoreCase)
                ? dir
                : Path.Combine(dir, "VantageService");
        }

        /// <summary>
        /// Stage the service update cab to OfflineUpdateDir if the cab carries a newer version,
        /// so that the old service process can apply it and restart itself.
        /// </summary>
        private static void TryStageServiceCab(string vantageServiceDir, ref Version currentServiceVersion)
        {
            var serviceCab = Directory.GetFiles(vantageServiceDir, "VantageService.*.cab").FirstOrDefault();
            var cabSvcVersion = ExtractVersionFromCabName(serviceCab);
            // With no cab or no version in its name, ExtractVersionFromCabName gives 0.0. That
            // value never exceeds a real version, so nothing is staged.
            if (cabSvcVersion > currentServiceVersion)
            {
                LogUtil.Logger.Info($"{Tag} Newer service cab found: {cabSvcVersion} > {currentServiceVersion}, staging for update.");
                // Raised before copying, so even a failed copy counts as the newest version for
                // later folders.
                currentServiceVersion = cabSvcVersion;
                ExtractServiceForUpdate(serviceCab, cabSvcVersion);
            }
        }

        private static void ExtractServiceForUpdate(string serviceCab, Version cabSvcVersion)
        {
            // Renamed to VantageService.<version>.cab in OfflineUpdateDir, so staging the same
            // version twice targets the same file name.
            var cabFi = Path.Combine(OfflineUpdateDir, $"VantageService.{cabSvcVersion}.cab");
            LogUtil.Logger.Info($"[OfflineUpdate] Staging service cab: {serviceCab} -> {cabFi}");
            try
            {
                SystemSecureFolder.CreateFolder(OfflineUpdateDir);
                serviceCab.StreamingCopy(cabFi);
                LogUtil.Logger.Info("[OfflineUpdate] Service cab staged successfully.");
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"[OfflineUpdate] Failed to stage service cab: {e.Message}");
            }
        }

        private static Version ExtractVersionFromCabName(string cabPath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(cabPath))
                {
                    var reg = new Regex(@"(\d+\.){3}\d+");
                    var match = reg.Match(new FileInfo(cabPath).Name);
                    if (match.Success)
                    {
                        return new Version(match.Value);
                    }
                }
            }
            catch
            {
                // ignore
            }

            return new Version();
        }

        private static bool ExtractAddinCabGenDateFromCabName(string addinCab, out DateTime cabDate)
        {
            cabDate = default(DateTime);
            if (string.IsNullOrEmpty(addinCab))
            {
                return false;
            }

            var name = new FileInfo(addinCab).Name;
            // The pattern is unanchored, so the match may start anywhere in the name. The third of
            // the four numeric parts must be exactly six digits and is read as yyMMdd.
            var match = Regex.Match(name, @"\d+\.\d+\.(?<date>\d{6})\.\d+\.cab");
            if (!match.Success)
            {
                return false;
            }

            var genStr = match.Groups["date"].Value;
            // Throws for impossible values such as month 13; the catch in
            // ExtractOfflineUpdateContents then skips the whole folder.
            cabDate = DateTime.ParseExact(genStr, "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None);
            return true;
        }

        private static void ExtractAndUpdateConfigFromCab(string addinCabPath, Action<string> cacheExtracted = null)
        {
            LogUtil.Logger.Info($"[OfflineUpdate] ExtractAndUpdateConfigFromCab: {addinCabPath}");
            // A new GUID-named folder for each call keeps runs apart; the finally block removes it
            // whatever happens.
            var tempDir = Path.Combine(OfflineUpdateDir, $"AddinCabExtract_{Guid.NewGuid():N}");
            try
            {
                SystemSecureFolder.CreateFolder(OfflineUpdateDir);
                if (!UnZipHelper.ExtractCabPackage(addinCabPath, tempDir))
                {
                    LogUtil.Logger.Warn($"[OfflineUpdate] Failed to extract CAB package: {addinCabPath}");
                    return;
                }

                // Named from a hash of the cab path, so re-extracting the same cab replaces the
                // same archive, while cabs at different paths keep separate archives.
                var addinArchivePath = Path.Combine(OfflineUpdateDir, $"Addins_{CvHelper.GetStringHash(addinCabPath)}.7z");
                var foundAddins7z = FindAddins7z(tempDir);

                if (foundAddins7z == null)
                {
                    LogUtil.Logger.Warn($"[OfflineUpdate] Neither addins.7z nor addins.cab found in {OfflineUpdateDir}.");
                }
                else
                {
                    // File.Move does not overwrite an existing target, so the old archive is
                    // deleted first.
                    if (File.Exists(addinArchivePath))
                    {
                        LogUtil.Logger.Info($"[OfflineUpdate] Replacing existing offline addin archive: {addinArchivePath}");
                        File.Delete(addinArchivePath);
                    }
                    LogUtil.Logger.Info($"[OfflineUpdate] Moving {foundAddins7z} -> {addinArchivePath}");
                    File.Move(foundAddins7z, addinArchivePath);
                    // The offline addin list is refreshed only when a new archive has just been
                    // moved in.
                    SaveOfflineAddinList(addinArchivePath);
                }

                // Two space-separated masks, e.g. Normal\*.config Normal\*.json when DirPrefix is
                // Normal, so only that mode's config files land under
                // OfflineUpdateDir\<DirPrefix>.
                var extractOrder = $@"{DirPrefix}\*.config {DirPrefix}\*.json";
                LogUtil.Logger.Info($"[OfflineUpdate] Extracting config files with pattern '{extractOrder}' from {addinArchivePath}");
                UnZipHelper.ExtractSpecificFiles(addinArchivePath, extractOrder, OfflineUpdateDir);
                var cacheFile = Path.Combine(OfflineUpdateDir, DirPrefix, "ConfigCache.json");
                LogUtil.Logger.Info($"{Tag} Config extraction done. Cache file: {cacheFile}, exists={File.Exists(cacheFile)}");
                // Invoked even when ConfigCache.json was not extracted, so the callback has to
                // cope with a missing file.
                cacheExtracted?.Invoke(cacheFile);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"[OfflineUpdate] ExtractAndUpdateConfigFromCab failed: {e.Message}");
            }
            finally
            {
                DirectoryUtil.TryDeleteDirectory(tempDir);
            }
        }

        /// <summary>
        /// After CAB extraction, addins.cab is moved to addins.7z. Accept either name within the given directory.
        /// </summary>
        private static string FindAddins7z(string searchDir)
        {
            // addins.7z takes precedence when both names exist.
            var addins7z = Path.Combine(searchDir, "addins.7z");
            if (File.Exists(addins7z))
            {
                return addins7z;
            }

            var addinsCab = Path.Combine(searchDir, "addins.cab");
            return File.Exists(addinsCab) ? addinsCab : null;
        }

        /// <summary>
        /// Returns true if any of the locally applicable addins is absent from the local addin install directory.
        /// This covers the case where the system has re-imaged and the addin folder is gone,
        /// so addins must be re-extracted even if the addins.cab date appears unchanged.
        /// </summary>
        private static bool SomeAddinsMissing(string[] applicableAddins)
        {
            if (applicableAddins == null || applicableAddins.Length == 0)
            {
                return false;
            }

            var offlineAddins = LoadOfflineAddinList();
            // Intersect with offline list: only addins present in addins.7z are reliably extractable.
            // This avoids false positives for Weak addins that are absent by design (GenSkuVersion=0).
            var checkable = offlineAddins != null
                ? applicableAddins.Where(a => offlineAddins.Contains(a)).ToArray()
                : applicableAddins;

            LogUtil.Logger.Info($"{Tag} Checking {checkable.Length} addin(s) for local presence (offlineList {(offlineAddins != null ? "loaded" : "not found")}).");

            var missing = checkable.Where(IsAddinMissingLocally).ToArray();
            if (missing.Length > 0)
            {
                LogUtil.Logger.Info($"[OfflineUpdate] Missing addin(s): {string.Join(", ", missing)}");
            }

            return missing.Length > 0;
        }

        private static bool IsAddinMissingLocally(string addinName)
        {
            // An addin counts as present only if its folder exists, contains AddinManifest.xml and
            // has at least one subdirectory.
            var addinPath = Path.Combine(VantageConfigUtil.AddinRootFolder, addinName);
            if (!Directory.Exists(addinPath))
            {
                return true;
            }

            if (!File.Exists(Path.Combine(addinPath, "AddinManifest.xml")))
            {
                return true;
            }

            var addinInfo = new DirectoryInfo(addinPath);
            // A folder with a manifest but no subdirectories is treated as missing.
            return !addinInfo.GetDirectories().Any();
        }

        private static readonly string OfflineAddinListPath =
            Path.Combine(VantageConfigUtil.ServiceConfigRoot, "SystemData", "ConfigService", "OfflineAddinList.json");

        /// <summary>
        /// Returns null rather than an empty set when the file is absent or unreadable, so
        /// SomeAddinsMissing then checks every applicable addin. Blank lines are dropped, and names
        /// match without regard to case.
        /// </summary>
        private static HashSet<string> LoadOfflineAddinList()
        {
            try
            {
                if (!File.Exists(OfflineAddinListPath))
                {
                    return null;
                }

                return new HashSet<string>(
                    File.ReadAllLines(OfflineAddinListPath).Where(l => !string.IsNullOrWhiteSpace(l)),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"[OfflineUpdate] Failed to load offline addin list: {e.Message}");
                return null;
            }
        }

        private static void SaveOfflineAddinList(string archivePath)
        {
            try
            {
                // Lists files ending in Addin.dll three levels below DirPrefix, where the middle
                // level is a four-part version folder.
                var fileMask = $@"{DirPrefix}\*\*.*.*.*\*Addin.dll";
                var versionPattern = $@"^{DirPrefix}\\(?<name>.+)\\(?<version>(\d+\.){{3}}\d+)\\.+Addin\.dll$";
                var names = UnZipHelper.List7ZArchives(archivePath, fileMask)
                    .Select(f => Regex.Match(f, versionPattern))
                    .Where(m => m.Success)
                    .Select(m => m.Groups["name"].Value)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // An archive with no matching DLLs leaves the previous list file untouched.
                if (names.Length == 0)
                {
                    return;
                }

                File.WriteAllLines(OfflineAddinListPath, names);
                LogUtil.Logger.Info($"{Tag} Offline addin list saved ({names.Length} addins): {string.Join(", ", names)}");
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"[OfflineUpdate] Failed to save offline addin list: {e.Message}");
            }
        }
    }
}
