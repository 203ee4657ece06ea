/*
 * Tracks which addin versions must be refused by combining version ranges pushed from cloud config
 * with recorded versions stored as JSON in the registry. The recorded list loads once in the
 * static constructor. SetKnownBlockedAddins supplies the ranges, and TryAddBlockedAddin records a
 * version and rewrites the registry value. IsAddinBlocked says yes only when a path's name is
 * known, its version is in range and that version was recorded. Until ranges are set, no path
 * counts as blocked and none can be recorded.
 */
using GarneVel.ConfigService.ConfigService.Entity;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace ConfigServiceAgent
{
    public static class BlockedAddinsManager
    {
        private const string VantageServiceKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\VantageService";
        private const string BlockedAddinsValueName = @"BlockedAddins";

        /// <summary>
        /// Lowercase addin name mapped to recorded version strings; this is the data written to the
        /// registry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HashSet<string>> BlockedAddins;

        static BlockedAddinsManager()
        {
            BlockedAddins = LoadBlockedAddins();
        }

        internal class BlockedAddinInfo
        {
            public string Name { get; set; }
            public Version MaxVersion { get; set; }
            public Version MinVersion { get; set; }
        }

        /// <summary>
        /// Lowercase addin name mapped to the version range in which a recorded version stays
        /// blocked; held in memory only.
        /// </summary>
        private static readonly Dictionary<string, BlockedAddinInfo> KnownBlockedAddins = new Dictionary<string, BlockedAddinInfo>();
        /// <summary>
        /// Merges the entries of every replace map into the widest range per name: an existing
        /// [1.0, 2.0) and a new [1.5, 3.0) become [1.0, 3.0). Ranges only grow across calls and no
        /// name is ever removed.
        /// </summary>
        public static void SetKnownBlockedAddins(Dictionary<string, Dictionary<string, VantageServiceCloudConfig.ReplaceSetting>> replaceMaps)
        {
            foreach (var replaceMap in replaceMaps.Values)
            {
                foreach (var pair in replaceMap)
                {
                    var name = pair.Key.ToLowerInvariant();
                    var blockedAddin = new BlockedAddinInfo()
                    {
                        Name = name,
                        MinVersion = pair.Value.MinimumVersion,
                        MaxVersion = pair.Value.MaxVersion
                    };

                    if (KnownBlockedAddins.TryGetValue(name, out var existingBlockedAddin))
                    {
                        if (existingBlockedAddin.MaxVersion > blockedAddin.MaxVersion)
                        {
                            blockedAddin.MaxVersion = existingBlockedAddin.MaxVersion;
                        }

                        if (existingBlockedAddin.MinVersion < blockedAddin.MinVersion)
                        {
                            blockedAddin.MinVersion = existingBlockedAddin.MinVersion;
                        }
                    }

                    KnownBlockedAddins[name] = blockedAddin;
                }
            }
        }

        public static bool TryAddBlockedAddin(string addinPath)
        {
            try
            {
                if (!ExtractNameAndVersion(addinPath, out var name, out var version))
                {
                    return false;
                }

                if (!KnownBlockedAddins.TryGetValue(name, out var blockedAddin))
                {
                    return false; // only block addins that are in the known blocked addins
                }

                // The range is half-open, with MinVersion included and MaxVersion excluded, so a
                // version equal to MaxVersion is not recorded.
                if (blockedAddin.MinVersion <= version && version < blockedAddin.MaxVersion)
                {
                    HashSet<string> blockedVersions = new HashSet<string> { version.ToString() };
                    // Versions already recorded for the name are merged into the new set so
                    // earlier entries survive, and then the whole dictionary is written back.
                    if (BlockedAddins.TryRemove(name, out var existingBlockedVersions))
                    {
                        blockedVersions.UnionWith(existingBlockedVersions);
                    }
                    BlockedAddins[name] = blockedVersions;

                    SaveBlockedAddins(BlockedAddins);
                    return true;
                }

            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }

            return false;
        }

        public static bool IsAddinBlocked(string addinPath)
        {
            try
            {
                // With nothing recorded nothing can be blocked, so the path parsing and lookups
                // are skipped.
                if (!BlockedAddins.Any())
                {
                    return false;
                }

                if (!ExtractNameAndVersion(addinPath, out var name, out var version))
                {
                    return false;
                }

                if (!KnownBlockedAddins.TryGetValue(name, out var blockedAddin))
                {
                    return false; // no need to check if not a known blocked addin
                }

                if (!BlockedAddins.TryGetValue(name, out var blockedVersions))
                {
                    return false;
                }

                // All three conditions must hold, so a recorded version is no longer blocked when
                // the cloud ranges supplied in a later run don't cover it.
                return blockedAddin.MinVersion <= version && version < blockedAddin.MaxVersion && blockedVersions.Contains(version.ToString());
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Builds the path in the addin root layout, root\name\version, so it parses the same way
        /// as the path-based overload.
        /// </summary>
        public static bool IsAddinBlocked(string name, Version version)
        {
            var addinPath = $@"{VantageConfigUtil.AddinRootFolder}\{name}\{version}";

            return IsAddinBlocked(addinPath);
        }

        /// <summary>
        /// A missing or unreadable registry value is logged and yields an empty dictionary, so the
        /// static constructor gets an empty set instead of an exception.
        /// </summary>
        private static ConcurrentDictionary<string, HashSet<string>> LoadBlockedAddins()
        {
            try
            {
                var blockedAddinsValue = Device.Registry.QueryValue(VantageServiceKey, BlockedAddinsValueName, false);

                return Serialization<ConcurrentDictionary<string, HashSet<string>>>.FromJson(blockedAddinsValue);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }

            return new ConcurrentDictionary<string, HashSet<string>>();
        }

        private static bool ExtractNameAndVersion(string addinPath, out string name, out Version version)
        {
            var match = Regex.Match(SanitizePath(addinPath), @"(?<name>[^\\]+addin)\\(?<ver>(\d+\.){3}\d+)");
            if (!match.Success)
            {
                name = null;
                version = null;
                return false;
            }

            name = match.Groups["name"].Value;
            version = new Version(match.Groups["ver"].Value);

            return true;
        }

        private static string SanitizePath(string addinPath)
        {
            var dirInfo = new DirectoryInfo(addinPath);
            // FullName makes a relative path absolute, and lowercasing lets names match the
            // lowercased keys from SetKnownBlockedAddins.
            return dirInfo.FullName.ToLowerInvariant().Trim('\\');
        }

        private static void SaveBlockedAddins(ConcurrentDictionary<string, HashSet<string>> blockedAddins)
        {
            try
            {
                // Failures are only logged, so the registry can lag the in-memory set until a
                // later save succeeds.
                Device.Registry.WriteValue(VantageServiceKey, BlockedAddinsValueName, blockedAddins.ToJson(), false, RegistryValueType.String);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }
        }
    }

    /// <summary>
    /// Its message carries the addin name taken from the manifest.
    /// </summary>
    internal class AddinBlockedException : Exception
    {
        public AddinBlockedException(string message) : base(message)
        {
        }
    }
}
