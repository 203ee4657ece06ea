/*
 * Keeps a per-catalog cache of update lists in memory, backed by one JSON file in the app data
 * session folder. The single instance is created lazily on first access to Instance, and its
 * constructor loads the file once. Load discards the whole file if it is too large, fails to
 * parse, or fails the length checks in Validate; the cache then starts empty. UpdatebyCatalog
 * replaces one catalog's list and rewrites the whole file at once. Readers get the stored lists
 * directly.
 */
namespace Client.tvsu_engine
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Evritra.VantageService.Utilities;
    using Newtonsoft.Json;
    using Tvsu.Beans;
    using Tvsu.Environment;

    /// <summary>
    /// Device update file cache, stored in aggregated_device_updates.json.
    /// </summary>
    class DeviceUpdateCacheManager
    {
        /// <summary>
        /// The single file that Load reads and Save overwrites.
        /// </summary>
        private static readonly string localCachePath = EnvironmentManager.GetAppDataFolder() + @"session\aggregated_device_updates.json";
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, thread-safely, on the first
        /// read of Instance; that first read also performs Load.
        /// </summary>
        private static readonly Lazy<DeviceUpdateCacheManager> _instance = new Lazy<DeviceUpdateCacheManager>(() => new DeviceUpdateCacheManager());
        /// <summary>
        /// Keyed by catalog name. A value can be null if the JSON held null for that catalog, since
        /// Validate lets null lists through.
        /// </summary>
        private Dictionary<string, List<Update>> cachedUpdates = new Dictionary<string, List<Update>>();
        /// <summary>
        /// 20 × 1024 × 1024 = 20971520.
        /// </summary>
        private const long MaxFileSizeBytes = 20971520L; // 20 MB
        private const int MaxUrlLength = 2048;
        private const int MaxPathLength = 512;
        private const int MaxStringPropertyLength = 1024;
        private const int MaxCatalogKeyLength = 1024;

        private DeviceUpdateCacheManager() 
        {
            Load();
        }
        public static DeviceUpdateCacheManager Instance
        {
            get
            {
                return _instance.Value;
            }
        }

        public void Load()
        {
            try
            {
                if (System.IO.File.Exists(localCachePath))
                {
                    FileInfo fileInfo = new FileInfo(localCachePath);
                    // The size is checked before ReadAllText, so an oversized file is never read
                    // into memory.
                    if (fileInfo.Length > MaxFileSizeBytes)
                    {
                        LogUtil.Logger.Warn($"Device update cache file exceeds maximum allowed size ({MaxFileSizeBytes} bytes). File size: {fileInfo.Length} bytes.");
                        cachedUpdates = new Dictionary<string, List<Update>>();
                        return;
                    }

                    var json = System.IO.File.ReadAllText(localCachePath);
                    // JSON text "null" deserializes to null and is replaced by an empty
                    // dictionary.
                    var loadedUpdates = JsonConvert.DeserializeObject<Dictionary<string, List<Update>>>(json)
                                      ?? new Dictionary<string, List<Update>>();
                    
                    // One bad key or update rejects the whole file; no valid catalogs are kept
                    // from it.
                    if (!Validate(loadedUpdates))
                    {
                        LogUtil.Logger.Warn("Device update cache validation failed. Discarding cached data.");
                        cachedUpdates = new Dictionary<string, List<Update>>();
                        return;
                    }
                    
                    cachedUpdates = loadedUpdates;
                }
                else
                {
                    cachedUpdates = new Dictionary<string, List<Update>>();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Failed to load device update cache: " + ex.Message);
                cachedUpdates = new Dictionary<string, List<Update>>();
            }
        }

        /// <summary>
        /// Returns false at the first empty key, key longer than 1024 characters, or update that
        /// fails ValidateUpdateProperties. Null lists are accepted.
        /// </summary>
        private bool Validate(Dictionary<string, List<Update>> data)
        {
            foreach (var kvp in data)
            {
                if (string.IsNullOrEmpty(kvp.Key) || kvp.Key.Length > MaxCatalogKeyLength)
                {
                    LogUtil.Logger.Warn($"Invalid catalog key detected (empty or exceeds {MaxCatalogKeyLength} chars).");
                    return false;
                }

                if (kvp.Value != null)
                {
                    foreach (var update in kvp.Value)
                    {
                        if (!ValidateUpdateProperties(update))
                        {
                            return false;
                        }
                    }
                }
            }
            
            return true;
        }

        private bool ValidateUpdateProperties(Update update)
        {
             
            // Null entries pass and stay in the loaded lists.
            if (update == null) return true;

            // Each limit applies only to non-empty values. A ServerURL of 2048 characters passes;
            // one of 2049 fails.
            if (!string.IsNullOrEmpty(update.ServerURL) && update.ServerURL.Length > MaxUrlLength)
            {
                LogUtil.Logger.Warn($"Update ServerURL exceeds max length ({MaxUrlLength}).");
                return false;
            }

            if (!string.IsNullOrEmpty(update.URL) && update.URL.Length > MaxUrlLength)
            {
                LogUtil.Logger.Warn($"Update URL exceeds max length ({MaxUrlLength}).");
                return false;
            }

            if (!string.IsNullOrEmpty(update.LocalPath) && update.LocalPath.Length > MaxPathLength)
            {
                LogUtil.Logger.Warn($"Update LocalPath exceeds max length ({MaxPathLength}).");
                return false;
            }

            if (!string.IsNullOrEmpty(update.RepositoryLocation) && update.RepositoryLocation.Length > MaxPathLength)
            {
                LogUtil.Logger.Warn($"Update RepositoryLocation exceeds max length ({MaxPathLength}).");
                return false;
            }

            if (!string.IsNullOrEmpty(update.AppIconPath) && update.AppIconPath.Length > MaxPathLength)
            {
                LogUtil.Logger.Warn($"Update AppIconPath exceeds max length ({MaxPathLength}).");
                return false;
            }

            if (!string.IsNullOrEmpty(update.FileName) && update.FileName.Length > MaxStringPropertyLength)
            {
                LogUtil.Logger.Warn($"Update FileName exceeds max length ({MaxStringPropertyLength}).");
                return false;
            }

            if (!string.IsNullOrEmpty(update.Title) && update.Title.Length > MaxStringPropertyLength)
            {
                LogUtil.Logger.Warn($"Update Title exceeds max length ({MaxStringPropertyLength}).");
                return false;
            }
            
            if (!string.IsNullOrEmpty(update.Id) && update.Id.Length > MaxStringPropertyLength)
            {
                LogUtil.Logger.Warn($"Update Id exceeds max length ({MaxStringPropertyLength}).");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rewrites the whole cache as indented JSON. A failure is only logged, so memory and disk
        /// can then differ until the next successful save.
        /// </summary>
        public void Save()
        {
            try
            {
                var json = JsonConvert.SerializeObject(cachedUpdates, Formatting.Indented);
                System.IO.File.WriteAllText(localCachePath, json);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Failed to save device update cache: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the catalog's whole list with the caller's list object, without the Validate
        /// checks. It then saves at once, so later changes the caller makes to that list are
        /// visible in the cache and are written on the next Save.
        /// </summary>
        public void UpdatebyCatalog(string catalogName, List<Update> updates)
        {
            if (cachedUpdates.ContainsKey(catalogName))
            {
                cachedUpdates[catalogName] = updates;
            }
            else
            {
                cachedUpdates.Add(catalogName, updates);
            }

            Save();
        }

        /// <summary>
        /// Returns the stored list itself, so changes to it alter the cache. An unknown catalog
        /// gives a new empty list, and a stored null is returned as null.
        /// </summary>
        public List<Update> GetUpdatesByCatalog(string catalogName)
        {
            if (cachedUpdates.TryGetValue(catalogName, out var updates))
            {
                return updates;
            }

            return new List<Update>();
        }

        /// <summary>
        /// Collects the non-empty LocalPath of every update in every catalog, with trailing
        /// backslashes removed. Duplicates across updates are kept.
        /// </summary>
        public List<string> GetAllUpdateLocalPaths()
        {
            var paths = new List<string>();
            foreach (var kv in cachedUpdates)
            {
                if (kv.Value != null)
                {
                    foreach (var update in kv.Value)
                    {
                        if (!string.IsNullOrEmpty(update.LocalPath))
                        {
                            try
                            {
                                // TrimEnd removes every trailing backslash, e.g. "C:\a\b\\"
                                // becomes "C:\a\b".
                                string trimmedPath = update.LocalPath.TrimEnd('\\');
                                paths.Add(trimmedPath);
                            }
                            catch (Exception e)
                            {
                                LogUtil.Logger.Warn("exception when get update local paths: " + e.Message);
                                continue;
                            }
                        }
                    }
                }
            }
            return paths;
        }
    }
}
