/*
 * Checks each applicable addin folder under the addin root, reports the folders that pass and
 * deletes the ones that fail. The constructor fixes the list once, adding names from the local
 * subscription file only when CV bypass is on. ValidateAllAddins walks that list, and
 * ValidateAddin checks manifest trust, the blocked list, the package folder and whether the main
 * assembly loads. Blocked checks need BlockedAddinsManager to hold its known ranges first.
 */
using GarneVel.Utilities.CVHelper;
using GarneVel.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.IO;
using System.Linq;

namespace ConfigServiceAgent
{
    public class AddinInitializer
    {
        /// <summary>
        /// Addin folder names to check, fixed at construction and possibly widened with
        /// subscription names.
        /// </summary>
        private readonly string[] _applicableAddins;

        public AddinInitializer(string[] applicableAddins)
        {
            _applicableAddins = MergeWithDevModeAddins(applicableAddins);
        }

        /// <summary>
        /// Only a false result deletes the folder. Any exception, including a blocked addin or an
        /// unreadable manifest, is logged and leaves the folder in place without calling the
        /// callback.
        /// </summary>
        public void ValidateAllAddins(Action<string> validAddinFound)
        {
            foreach (var addinName in _applicableAddins)
            {
                try
                {
                    var addinRootPath = VantageConfigUtil.AddinRootFolder + @"\" + addinName;
                    if (!ValidateAddin(addinRootPath))
                    {
                        Directory.Delete(addinRootPath, true);
                    }
                    else
                    {
                        validAddinFound?.Invoke(addinName);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex.Message);
                }
            }
        }

        private static bool ValidateAddin(string addinDir)
        {
            var manifestPath = addinDir + @"\AddinManifest.xml";
            var manifestInXmlStr = File.ReadAllText(manifestPath);

            if (!CvHelper.IsXmlStringTrusted(manifestInXmlStr, out var errMsg))
            {
                Logger.Warn("Addin Validation failed, Manifest file is not trusted: " + manifestPath + ", " + errMsg);
                return false;
            }

            var manifest = AddinManifest.FromXml(manifestInXmlStr);
            var addinPath = addinDir + @"\" + manifest.Version;

            if (BlockedAddinsManager.IsAddinBlocked(addinPath))
            {
                // Throwing instead of returning false makes the caller log it and keep the folder
                // rather than delete it.
                throw new AddinBlockedException(manifest.Name);
            }

            try
            {
                PackageValidator.ValidatePackageFolder(addinPath, false);

                if (!PackageValidator.CanLoadAssembly(Path.Combine(addinPath, manifest.Name + ".dll")))
                {
                    Logger.Warn("Wrong addin loaded on system! ARM is ONLY supported on ARM devices!");
                    return false;
                }

                return true;
            }
            catch (FileBlockedException ex)
            {
                Logger.Warn(ex.Message);
                // Records this version as blocked when a known cloud range covers it, then
                // rethrows so the folder is kept.
                BlockedAddinsManager.TryAddBlockedAddin(addinPath);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warn("exception during ValidatePackage " + ex.Message);
            }

            return false;
        }


        /// <summary>
        /// With bypass on, the result is a set union of both lists, so duplicates collapse and
        /// order is lost. If the subscription file can't be read or parsed, the input array comes
        /// back unchanged.
        /// </summary>
        private static string[] MergeWithDevModeAddins(string[] applicableAddins)
        {
            if (!CvHelper.ShouldBypassCv())
            {
                return applicableAddins;
            }

            try
            {
                var addinsSet = applicableAddins.ToHashSet();
                var subscription = Serialization<VantageSubscription>.FromXml(File.ReadAllText(VantageConfigUtil.ServiceConfigRoot + @"\subscription.xml"));
                addinsSet.UnionWith(subscription.Addins.Select(it => it.Name));
                return addinsSet.ToArray();
            }
            catch (Exception ex)
            {
                Logger.Debug("Not able to load subscription " + ex.Message);
            }

            return applicableAddins;
        }
    }
}
