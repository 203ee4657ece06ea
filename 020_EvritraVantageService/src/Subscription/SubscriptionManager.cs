/*
 * Static registry of the loaded add-in manifests by name, of which add-in handles each contract,
 * and of the latest cloud settings. LoadAddin validates an add-in's package folder before adding
 * its manifest. SetApplicableAddins builds filtered copies of both maps from what is already
 * loaded, swaps them in, and mirrors the kept add-ins' versions into registry tags. UpdateSettings
 * stores a new cloud config and passes parts of it to the silencer, trusted-app, license and
 * event-agent components.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GarneVel.ConfigService;
using GarneVel.ConfigService.ConfigService.Entity;
using GarneVel.SetupUtility.Utilities;
using GarneVel.Utilities.CVHelper;
using GarneVel.Utilities.CVHelper.VantageLicense;
using Evritra.VantageService.ContractHandler.EventPump;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.StringUtil;

namespace Evritra.VantageService.Subscription
{
    public static class SubscriptionManager
    {
        #region AddinFile

        public static readonly string AddinRoot = VantageConfigUtil.AddinRootFolder + @"\";

        /// <summary>
        /// Contract name to add-in name. When two add-ins declare the same contract, the one
        /// registered last wins and a warning is logged.
        /// </summary>
        private static ConcurrentDictionary<string, string> _contractAddinMap = new ConcurrentDictionary<string, string>();

        private static ConcurrentDictionary<string, AddinManifest> _addinMap = new ConcurrentDictionary<string, AddinManifest>();

        /// <summary>
        /// Tag values are written here only when ImControllerService is installed.
        /// </summary>
        private const string TagLocation = @"HKLM\SOFTWARE\Evritra\ImController\Applicability\Tags";

        /// <summary>
        /// Holds the default config until UpdateSettings supplies one.
        /// </summary>
        public static VantageServiceCloudConfig CloudConfig { get; private set; } = VantageServiceCloudConfig.Default;

        public static event EventHandler CloudConfigUpdated;

        /// <summary>
        /// Returns null, with a warning, when the add-in is not in the current map, for example
        /// after SetApplicableAddins filtered it out.
        /// </summary>
        public static AddinManifest GetAddinByName(string name)
        {
            if (_addinMap.TryGetValue(name, out var fullAddin))
            {
                return fullAddin;
            }

            Logger.Warn($"Cannot find addin {name}, it's not applicable on this system");
            return null;
        }

        public static string GetAddinNameByContract(string contractName)
        {
            if (_contractAddinMap.TryGetValue(contractName, out var addinName))
            {
                return addinName;
            }

            Logger.Warn($"Cannot find addin that can handle contract {contractName}");
            return null;
        }

        public static AddinManifest[] GetAllAddins()
        {
            return _addinMap.Values.ToArray();
        }

        public static void UpdateAddinImcTags()
        {
            try
            {
                // Snapshot of the manifests taken before any registry work, so later map swaps do
                // not affect this pass.
                var logManifests = _addinMap.Values.ToArray();

                if (!ServiceUtil.IsServiceInstalled("ImControllerService"))
                {
                    return;
                }

                Dictionary<string, string> allItems = new Dictionary<string, string>();
                // Each add-in becomes one tag; for example, add-in "Foo" at version "1.2" gives
                // InstalledAddin_Foo = 1.2.
                foreach (var addinManifest in logManifests)
                {
                    string version = addinManifest.Version;
                    allItems["InstalledAddin_" + addinManifest.Name] = version;
                }

                Dictionary<string, string> tags = Device.Registry.QueryAll(TagLocation);
                // Existing tags are matched by a case-insensitive substring, and any whose exact
                // name is not in the current set are deleted.
                IEnumerable<KeyValuePair<string, string>> tagsToRemove = tags?.Where(tag =>
                    tag.Key.Contains("InstalledAddin_", StringComparison.InvariantCultureIgnoreCase));

                if (tagsToRemove != null)
                {
                    foreach (var tagToRemove in tagsToRemove)
                    {
                        if (!allItems.ContainsKey(tagToRemove.Key))
                            Device.Registry.DeleteValue(TagLocation, tagToRemove.Key);
                    }
                }

                // Every current add-in is rewritten, so a changed version overwrites the old
                // value.
                foreach (var allItem in allItems)
                {
                    Device.Registry.WriteValue(TagLocation, allItem.Key, allItem.Value);
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message);
            }
        }

        #endregion

        #region Entrances

        public static void UpdateSettings(VantageServiceCloudConfig pipeMessageCloudConfig)
        {
            CloudConfig = pipeMessageCloudConfig;
            // A null SilenceDuration falls back to 300.
            Silencer.Instance.SetSilenceDuration(CloudConfig.SilenceDuration ?? 300);
            // Subscribers are raised with null for both sender and event args.
            CloudConfigUpdated?.Invoke(null, null);
            ProcTrustedStatusHelper.UpdateTrustedApps(CloudConfig.StoreAppSetting?.WhiteListSetting);
            ClientLicenseValidator.SetLicenseSettings(CloudConfig.LicenseSettings);
            AddinEventAgent.UpdateUndelayedEventSettings(CloudConfig?.EventPumpSettings?.UndelayedEventsSettings);
        }

        /// <summary>
        /// Null manifests are ignored. A duplicate name replaces the earlier manifest with a
        /// warning, and each of its contracts is pointed at this add-in.
        /// </summary>
        public static void UpdateAddinMap(AddinManifest addin)
        {
            if (addin == null) return;
            if (_addinMap.ContainsKey(addin.Name))
            {
                Logger.Warn($"Seems like there's duplicate addin with the same name {addin.Name}");
            }

            _addinMap[addin.Name] = addin;
            foreach (var contract in addin.Contracts)
            {
                if (_contractAddinMap.TryGetValue(contract.Name, out var oldAddin))
                {
                    Logger.Warn($"Seems like there's duplicate contract with the same name,{oldAddin} replaced with {addin.Name}");
                }

                _contractAddinMap[contract.Name] = addin.Name;
            }
        }

        /// <summary>
        /// If validation throws, the add-in is not added and only a warning is logged.
        /// </summary>
        public static void LoadAddin(AddinManifest pipeMessageAddin)
        {
            try
            {
                ValidateAddinPackage(pipeMessageAddin);
                UpdateAddinMap(pipeMessageAddin);
            }
            catch (Exception e)
            {
                Logger.Warn($"Exception while load addin:{pipeMessageAddin.Name}. {e.Message}");
            }
        }

        /// <summary>
        /// Runs the same package validation as LoadAddin but does not change either map.
        /// </summary>
        public static void LockAddin(AddinManifest addin)
        {
            try
            {
                ValidateAddinPackage(addin);
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message);
            }
        }

        private static void ValidateAddinPackage(AddinManifest addin)
        {
            // For example, add-in "Foo" at version "1.2" is validated in
            // <AddinRootFolder>\Foo\1.2.
            var addinPath = VantageConfigUtil.AddinRootFolder + "\\" + addin.Name + "\\" + addin.Version;
            PackageValidator.ValidatePackageFolder(addinPath, true);
        }

        /// <summary>
        /// Build, swap, then tag, so the registry tags reflect the filtered map.
        /// </summary>
        public static void SetApplicableAddins(HashSet<string> applicableAddins)
        {
            GenerateNewAddinMaps(applicableAddins, out var newAddinMap, out var newContractAddinMap);
            ReplaceAddinMaps(newAddinMap, newContractAddinMap);
            UpdateAddinImcTags();
        }

        private static void ReplaceAddinMaps(ConcurrentDictionary<string, AddinManifest> newAddinMap,
            ConcurrentDictionary<string, string> newContractAddinMap)
        {
            // The static reference is switched to the new map before the old one is cleared.
            var oldAddinMap = _addinMap;
            _addinMap = newAddinMap;
            oldAddinMap.Clear();

            var oldContractAddinMap = _contractAddinMap;
            _contractAddinMap = newContractAddinMap;
            oldContractAddinMap.Clear();
        }

        /// <summary>
        /// Can only shrink the set. For example, with {A, B, C} loaded and {A, C, D} applicable,
        /// the new map is {A, C}; D is skipped because it is not loaded. The contract map is
        /// rebuilt from the kept add-ins only, and collisions follow the HashSet's iteration order.
        /// </summary>
        private static void GenerateNewAddinMaps(HashSet<string> applicableAddins,
            out ConcurrentDictionary<string, AddinManifest> newAddinMap,
            out ConcurrentDictionary<string, string> newContractAddinMap)
        {
            newAddinMap = new ConcurrentDictionary<string, AddinManifest>();
            newContractAddinMap = new ConcurrentDictionary<string, string>();

            foreach (var addinName in applicableAddins)
            {
                if (_addinMap.TryGetValue(addinName, out var addin))
                {
                    newAddinMap[addinName] = addin;
                    foreach (var contract in addin.Contracts)
                    {
                        if (newContractAddinMap.TryGetValue(contract.Name, out var oldAddin))
                        {
                            Logger.Warn($"Seems like there's duplicate contract with the same name,{oldAddin} replaced with {addinName}");
                        }

                        newContractAddinMap[contract.Name] = addin.Name;
                    }
                }
            }
        }

        #endregion
    }
}
