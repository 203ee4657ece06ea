/*
 * Keeps the Vantage configuration XML and the results derived from it, persisted together as one
 * JSON cache file. Construction loads that cache and falls back to an embedded per-architecture
 * XML when the stored one fails validation. UpdateToLatestOnlineConfig downloads newer XML using
 * an ETag, and without a network it takes configuration from local UWP offline content instead.
 * Queries evaluate the config against a filter dictionary and record their results in the cache
 * object, which Dispose writes back to disk.
 */
using GarneVel.ConfigService.Configurations;
using GarneVel.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Evritra.VantageService.Utilities.WinRTHelper;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using GarneVel.ConfigService.ConfigService.Algorithm;
using GarneVel.ConfigService.ConfigService.Entity;
using GarneVel.ConfigService.RESX;

namespace GarneVel.ConfigService.ConfigService
{
    public class VantageConfigService : IDisposable
    {
        /// <summary>
        /// Offline extraction yields a file with the same name and format, read through the same
        /// LoadConfigFromCache.
        /// </summary>
        private static readonly string CacheConfigLocation = VantageConfigUtil.ConfigurationRoot+@"\SystemData\ConfigService\ConfigCache.json";

        private readonly VantageConfigCache _cache;
        private VantageConfig _config;
        /// <summary>
        /// Filter values that every config query is evaluated against; RefreshFeatureTags refreshes
        /// them.
        /// </summary>
        private readonly DefaultFilterDataDict _data = new();


        public VantageConfigService()
        {
            // LoadConfigFromCache always returns an object whose Cache holds either XML that
            // passed EnsureValidConfig or the embedded resource XML.
            _cache = LoadConfigFromCache(CacheConfigLocation);
            // With no cache file parsed, or one refused, the config is the one Cache holds (the built-in XML).
            _config = _cache?.CachedConfig ?? SerializeUtil.Serialization<VantageConfig>.FromXml(_cache.Cache);
        }


        public string[] GetApplicableAddins()
        {
            //[userTag,userProps][systemTag,systemProps][hypothesisTag, hypothesisProps ] => components
            return _config.GetApplicableAddins(_data);
        }


        public System.Collections.Generic.Dictionary<string, AbRollOutComponent> GetOtaSubscription()
        {
            //[userTag,userProps][systemTag,systemProps][hypothesisTag, hypothesisProps ] => components
            var candidates = _config?.GetOtaCandidates(_data);


            //cache the otaSubscription dic
            _cache.Subscription = candidates?.ToDictionary(it => it.Key, it => it.Value.Version);

            return candidates;

        }

        /// <summary>
        /// update the cached config from the online config
        /// </summary>
        /// <returns>true if the network is available, else false</returns>
        public bool UpdateToLatestOnlineConfig()
        {
            var configDownloadLink = GetConfigUrl();
            // Probed before downloading; the result only decides whether offline content is
            // checked and what is returned.
            var isNetAvailable = HttpHelper.IsNetworkConnected(configDownloadLink);

            // The ETag is sent and refreshed by ref; a null result, such as not-modified or a
            // failure, and a config that the cache's checks refuse fall back to the cached XML.
            var newEtag = _cache.ETag;
            var latestContent =
                HttpHelper.GetXmlString(configDownloadLink, ref newEtag)
                ?? _cache.Cache;
            // EnsureValidConfig returns its input only when that input passes, so any other result
            // means the downloaded XML was refused, and the ETag that came with it is discarded
            // too.
            if (EnsureValidConfig(latestContent) != latestContent)
            {
                latestContent = _cache.Cache;
                newEtag = _cache.ETag;
            }
            _cache.ETag = newEtag;


            //update cache Cache.xml
            _cache.Cache = latestContent;
            //update memory
            _config = SerializeUtil.Serialization<VantageConfig>.FromXml(latestContent);

            if (isNetAvailable == false)
            {
                //check local update folder
                SetupOfflineUpdate();
            }
            return isNetAvailable;
        }


        /// <summary>
        /// get vantageservicesetting from config
        /// </summary>
        public VantageServiceCloudConfig GetVantageServiceCloudConfig()
        {
            try
            {
                string settings = null;
                // The settings map is stored in the cache on every call, even when the
                // VantageServiceSettings entry is absent.
                _cache.Settings = _config.GetSettings(_data);
                if (_cache.Settings?.TryGetValue("VantageServiceSettings", out settings) == true)
                {

                    // A missing entry, a null parse or any exception all end in
                    // VantageServiceCloudConfig.Default.
                    return SerializeUtil.Serialization<VantageServiceCloudConfig>.FromJson(settings) ?? VantageServiceCloudConfig.Default;
                }
                else
                {
                    LogUtil.Logger.Trace("Success to Get VantageServiceCloudConfig.");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
            return VantageServiceCloudConfig.Default;
        }

        public string GetSecondaryServerUrl()
        {
            var config = GetVantageServiceCloudConfig();
            // Trailing slashes are removed; the result is null when there are no OTA settings or
            // no secondary URL.
            return config.OtaSettings?.SecondaryServerUrl?.TrimEnd('/');
        }

        #region Private Methods
        public void Dispose()
        {
            //update cache/configCache.json
            try
            {
                // Written only if the content changed; failures are logged and not rethrown.
                FileCacheHelper.WriteIfChanged(_cache.ToIntentedJson(), CacheConfigLocation);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"failed to cache Config: {e.Message}");
            }



        }

        public void RefreshFeatureTags(bool forceUpdate = false)
        {
            try
            {
                var cloudConfig = GetVantageServiceCloudConfig();
                var featureTags = cloudConfig.FeatureTags ?? VantageServiceCloudConfig.Default.FeatureTags;
                var timeSpan = cloudConfig.FeatureTagsRefreshTimeSpan;
                // The filter data is refreshed only when the helper reports that the tags changed.
                if (FeatureTagHelper.RefreshFeatureTag(featureTags, timeSpan, forceUpdate))
                {
                    _data.RefreshData();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Failed to refresh feature tags: {e.Message}");
            }
        }

        public void SetupOfflineUpdate(string dir)
        {
            OfflineUpdateHelper.SetupOfflineUpdate(dir);
        }


        #region private method (vantageConfigService)

        private static string GetConfigUrl()
        {
            // The architecture name plus an optional SMode suffix, so ARM on an S mode device
            // gives ARMSMode.xml; the null suffix adds nothing.
            return CloudLinks.ConfigLocation + Device.Processor.ProcessorArchitecture + (WinRtUtil.IsSmode() ? "SMode" : null) + ".xml";
        }

        /// <summary>
        /// init all _config
        /// </summary>
        private static VantageConfigCache LoadConfigFromCache(string cacheConfigLocation)
        {


            //%%%%%%%%%%%%%%Load Cache%%%%%%%%%%%%%%%
            VantageConfigCache cache = new();
            try
            {
                if (File.Exists(cacheConfigLocation))
                {
                    // A file that parses to null keeps the empty cache created above.
                    cache = SerializeUtil.Serialization<VantageConfigCache>.FromJson(File.ReadAllText(cacheConfigLocation)) ?? cache;
                    // CachedConfig comes from the stored XML before validation; it is dropped below
                    // when validation replaces Cache, so the two never differ.
                    cache.CachedConfig = SerializeUtil.Serialization<VantageConfig>.FromXml(cache.Cache);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"failed to load Config: {e.Message}");
            }

            //%%%%%%%%%%%%%%Load resource%%%%%%%%%%%%%%%
            var validConfig = EnsureValidConfig(cache.Cache);
            // When validation substitutes the embedded XML, CachedConfig is dropped so that
            // callers deserialize Cache instead.
            if (validConfig != cache.Cache)
            {
                cache.Cache = validConfig;
                cache.CachedConfig = null;
            }
            return cache;
        }

        /// <summary>
        /// Verify whether the corresponding Config is correctly configured
        /// </summary>
        private static string EnsureValidConfig(string latestContent)
        {
            try
            {
                if (!string.IsNullOrEmpty(latestContent))
                {
                    if (!CvHelper.IsXmlStringTrusted(latestContent, out var error))
                    {
                        throw new Exception(error);
                    }

                    var config = SerializeUtil.Serialization<VantageConfig>.FromXml(latestContent);
                    // Valid means non-empty, passing the XML trust check and deserializing to a
                    // config with at least one supported app; anything else yields the embedded
                    // XML.
                    if (config?.SupportedApps?.Any() == true)
                    {
                        return latestContent;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
            return GetResourceConfigString();
        }

        /// <summary>
        /// return configuration based on device info
        /// </summary>
        private static string GetResourceConfigString()
        {
            var archMode = Device.Processor.ProcessorArchitecture + (WinRtUtil.IsSmode() ? "SMode" : null);
            LogUtil.Logger.Info($"Getting {archMode} Config from embed resource ");
            // Uses the same key that GetConfigUrl builds; any other architecture falls back to
            // x86.
            switch (archMode)
            {
                case "x86":
                    return Resource.x86;
                case "x86SMode":
                    return Resource.x86SMode;
                case "ARM":
                    return Resource.ARM;
                case "ARMSMode":
                    return Resource.ARMSMode;
                default:
                    return Resource.x86;
            }
        }
        #endregion

        private void SetupOfflineUpdate()
        {
            // If GenTime is missing or not in this format, cachedGenTime stays DateTime.MinValue,
            // so every dated addin cab passes the date test.
            var cachedGenTime = DateTime.MinValue;
            if (!string.IsNullOrEmpty(_config?.GenTime))
            {
                // Config GenTime format: "yyyy-MM-dd HH:mm:ss"
                DateTime.TryParseExact(_config.GenTime, "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out cachedGenTime);
            }

            // CacheExtracted runs for each extracted ConfigCache.json and may replace _config
            // during this call.
            OfflineUpdateHelper.ExtractFromVantageUwps(cachedGenTime, GetApplicableAddins(), CacheExtracted);
        }

        private void CacheExtracted(string cacheFile)
        {
            var offLineCache = LoadConfigFromCache(cacheFile);
            // A missing or refused file leaves CachedConfig null, so it is skipped here.
            if (string.IsNullOrEmpty(offLineCache?.CachedConfig?.GenTime))
            {
                LogUtil.Logger.Warn($"Shell's cache is not new format, will skip ConfigCache update from {cacheFile}");
            }
            else if (string.Compare(offLineCache.CachedConfig.GenTime, _config.GenTime, StringComparison.Ordinal) <= 0)
            {
                LogUtil.Logger.Warn($"Shell's cache is not newer than the online config, will skip ConfigCache update from {cacheFile}");
            }
            else
            {
                // Reached only when the offline GenTime sorts strictly after the current one;
                // ordinal order matches time order for the fixed-width yyyy-MM-dd HH:mm:ss format.
                _cache.Cache = offLineCache.Cache;
                _config = offLineCache.CachedConfig;
            }
        }
        #endregion
    }
}
