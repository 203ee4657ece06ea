/*
 * Fetches one client's app configuration XML from the server, keeping the last copy in memory and
 * in a JSON file under the common application data folder. The constructor loads that file,
 * accepting it only when its XML passes the trust check. Each read of `LatestSubscription` returns
 * the cached XML if the last attempt was under a minute ago. Otherwise it sends a conditional
 * request with the stored ETag and replaces and saves the cache when new XML arrives. Errors are
 * logged, and null is returned or the cache is left as it was.
 */
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.IO;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config
{
    public class WebAppConfigFetcher
    {
        /// <summary>
        /// Each client gets its own subfolder here, named by its id and holding `ConfigCache.json`.
        /// </summary>
        private static readonly string CacheConfigLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Evritra\Vantage\SystemData\UICacheConfig\";

        /// <summary>
        /// Static, so a server address set by one instance is also used by every later instance.
        /// </summary>
        private static string _configUrl = @"https://downloads.example/enm/vantage30/service/appconfig";
        private readonly string _clientId;
        private WebAppConfigCache _cache;
        /// <summary>
        /// Starts at `MinValue`, so the first read always goes to the network.
        /// </summary>
        private DateTime _lastConfigUpdateTime = DateTime.MinValue;

        public WebAppConfigFetcher(string clientId)
        {
            _clientId = clientId;
            LoadCache();
        }

        public string LatestSubscription
        {
            get
            {
                return LoadLatestConfig();
            }
        }

        private string LoadLatestConfig()
        {
            try
            {
                // Throttles network checks to one per minute, but only once some cache exists.
                // Until then every read fetches.
                if (DateTime.Now < _lastConfigUpdateTime.AddMinutes(1) && _cache != null)
                {
                    return _cache.Cache;
                }

                // Passed by reference below, so it comes back holding the server's new ETag.
                var lastEtag = _cache?.ETag;

                //Get latest config
                var fetchServer = AppDownloader.GetFetchServer(_clientId);
                if (fetchServer != null)
                {
                    _configUrl = fetchServer + "/enm/vantage30/service/appconfig";
                }
                // Returns null on 304 Not Modified and also when both downloaders fail. Either way
                // the existing cache is kept.
                var configXml = HttpHelper.GetXmlString(_configUrl + "/" + _clientId + ".xml", ref lastEtag);
                if (configXml != null)
                {
                    _cache = _cache ?? new WebAppConfigCache();
                    _cache.ETag = lastEtag;
                    _cache.Cache = configXml;
                    PersistCache();
                }

                // Set even when nothing new arrived, so a failed fetch also blocks another try for
                // a minute.
                _lastConfigUpdateTime = DateTime.Now;
                // May still be the older cached XML, or null if nothing was ever loaded or
                // fetched.
                return _cache?.Cache;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("failed to get WebAppConfig: " + e.Message);
            }
            return null;
        }

        private void LoadCache()
        {
            try
            {
                // A missing or unreadable file throws and is only logged, leaving `_cache` null.
                var cache = Serialization<WebAppConfigCache>.FromJson(File.ReadAllText(Path.Combine(CacheConfigLocation + "/" + _clientId, "ConfigCache.json")));
                // Cached XML that fails the trust check is thrown into the same catch, so it is
                // never used.
                if (!CvHelper.IsXmlStringTrusted(cache.Cache, out var error))
                {
                    throw new Exception(error);
                }
                _cache = cache;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to load Cache: " + e.Message);
            }
        }

        private void PersistCache()
        {
            try
            {
                var cacheFilePath = Path.Combine(CacheConfigLocation + "/" + _clientId, "ConfigCache.json");
                var di = new FileInfo(cacheFilePath).Directory;
                // The file is written only when the secure folder exists or could be created;
                // otherwise the in-memory cache still holds the new data.
                if (di != null && FileSystemUtil.SystemSecureFolder.CreateFolder(di.FullName))
                {
                    File.WriteAllText(cacheFilePath, _cache.ToIntentedJson());
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to persist Cache: " + e.Message);
            }
        }
    }
}
