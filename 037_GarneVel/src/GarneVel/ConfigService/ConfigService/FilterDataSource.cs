/*
 * Holds the filter values used to pick configuration (the HypothesisGroups, SmbRole, Segment,
 * CustomTags and UpeTags entries) in one process-wide DefaultFilterDataDict instance. The
 * self-select entries are first read from a JSON file under the service config root. They are
 * replaced whenever the service agent raises its change event, and each change is written back to
 * that file and announced through OnDataSourceChanged. ForceUpdate raises the same announcement
 * without changing any data.
 */
using GarneVel.ConfigService.Hypothesis;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using System;
using System.IO;
using System.Text;

namespace GarneVel.ConfigService.ConfigService
{
    public class FilterDataSource : DefaultFilterDataDict
    {
        private static readonly string CachePath = VantageConfigUtil.ServiceConfigRoot +
                                                                        @"\SystemData\SelfSelect\cache.json";
        public event Action OnDataSourceChanged;
        private SelfSelectConfig _selfSelectConfig;

        private IServiceEventAgent _svcAgent;
        private static readonly FilterDataSource Instance = new FilterDataSource();

        /// <summary>
        /// LoadCache must run first so the self-select entries below come from the file; when the
        /// file is missing or unreadable, _selfSelectConfig stays null and those entries are set to
        /// null.
        /// </summary>
        private FilterDataSource()
        {
            LoadCache();
            this["HypothesisGroups"] = HypothesisManager.Load();
            this["SmbRole"] = _selfSelectConfig?.SmbRole;
            this["Segment"] = _selfSelectConfig?.Segment;
            // Split on commas without trimming: "a,b" gives ["a","b"], but "a, b" keeps the
            // leading space in " b".
            this["CustomTags"] = _selfSelectConfig?.CustomTags?.Split(',');
            this["UpeTags"] = Array.Empty<string>();
        }

        public static FilterDataSource GetInstance()
        {
            return Instance;
        }

        public void RefreshBaseData()
        {
            base.RefreshData();
        }

        /// <summary>
        /// Unlike RefreshBaseData, this reloads HypothesisGroups after the base refresh.
        /// </summary>
        public override void RefreshData()
        {
            base.RefreshData();
            this["HypothesisGroups"] = HypothesisManager.Load();
        }

        public void ForceUpdate()
        {
            OnDataSourceChanged?.Invoke();
        }

        public void SetServiceAgent(IServiceEventAgent svcAgent)
        {
            // Only the first agent is kept and subscribed; later calls are ignored, so the handler
            // is never attached twice.
            if (_svcAgent == null)
            {
                _svcAgent = svcAgent;
                _svcAgent.SelfSelectChangeEvent += OnSelfSelectChangeEvent;
            }
        }

        private void OnSelfSelectChangeEvent(object sender, SelfSelectConfig config)
        {
            LogUtil.Logger.Debug()?.Invoke(
                $"ConfigChanged: previousConfig {_selfSelectConfig?.ToIntentedJson()}\n newConfig {config?.ToIntentedJson()}");
            _selfSelectConfig = config;
            this["SmbRole"] = _selfSelectConfig?.SmbRole;
            this["Segment"] = _selfSelectConfig?.Segment;
            this["CustomTags"] = _selfSelectConfig?.CustomTags?.Split(',');
            // Persisted before listeners are notified, so the next construction reloads this
            // config.
            CacheConfig();

            OnDataSourceChanged?.Invoke();
        }

        private void CacheConfig()
        {
            // Write failures are only logged; the in-memory entries keep the new values.
            try
            {
                FileCacheHelper.WriteIfChanged(_selfSelectConfig?.ToIntentedJson(), CachePath);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        private void LoadCache()
        {
            try
            {
                var json = File.ReadAllText(CachePath, Encoding.UTF8);
                _selfSelectConfig = SerializeUtil.Serialization<SelfSelectConfig>.FromJson(json);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }
    }
}
