/*
 * Keeps one shared self-select configuration in step with the per-user addin setting and registry
 * values. GetConfig reloads the cache from the per-user setting. UpdateConfig merges a partial
 * update into the cache and persists only when the JSON differs. On success both run under one
 * lock inside an ImpersonateHelper scope and raise the SelfSelectChanged custom event with the
 * cached config. Errors are logged and become a false result or an empty config rather than
 * exceptions.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.RegistryUtil;
using System;

namespace GarneVel.CoreAddin.ContractHandlers.SelfSelectContract.SelfSelect
{
    public class SelfSelectAgent
    {
        private static readonly SelfSelectAgent Instance = new SelfSelectAgent();
        private const string SelfSelectChanged = "SelfSelectChanged";
        /// <summary>
        /// Holds the last config read or written. It is null until GetConfig or a successful
        /// UpdateConfig sets it, so the first update compares against null.
        /// </summary>
        private SelfSelectConfig _cachedConfig;
        private readonly object _locker = new object();
        private readonly IRegistryQuery _registryHelper = new RegistryHelper();

        private SelfSelectAgent()
        {
        }

        /// <summary>
        /// Get self select agent instance
        /// </summary>
        /// <returns><see cref="SelfSelectAgent"/></returns>
        public static SelfSelectAgent GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Update self select config in HKCU and notify UWP app.
        /// </summary>
        /// <param name="configToUpdate"><see cref="SelfSelectConfig"/></param>
        public bool UpdateConfig(SelfSelectConfig configToUpdate)
        {
            try
            {
                lock (_locker)
                {
                    using (new ImpersonateHelper())
                    {
                        // Example: a cached config with segment "A" and smbRole "R", updated with
                        // segment "B" only, merges to segment "B" and smbRole "R", with custom
                        // tags taken from the cache.
                        SelfSelectConfig newConfig = GetMergedConfig(configToUpdate, _cachedConfig);

                        // Comparing indented JSON text means writes happen only on a real content
                        // change. The event below is raised either way.
                        if (newConfig.ToIntentedJson() != _cachedConfig?.ToIntentedJson())
                        {
                            AddinSetting.CurrentUser.Write("SelfSelectConfig", newConfig.ToIntentedJson());
                            SaveConfigToRegistry(newConfig);
                            // The cache changes only after the per-user write succeeds. If that
                            // write throws, UpdateConfig returns false and keeps the old cache.
                            _cachedConfig = newConfig;
                        }

                        FireSelfSelectChangeEvent(_cachedConfig);
                        return true;
                    }
                }
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Warn("Exception while UpdateConfig, " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Get self select config from HKCU.
        /// </summary>
        public SelfSelectConfig GetConfig()
        {
            try
            {
                lock (_locker)
                {
                    using (new ImpersonateHelper())
                    {
                        var configJson = AddinSetting.CurrentUser.Read("SelfSelectConfig");
                        _cachedConfig = SelfSelectConfig.FromJson(configJson);
                        FireSelfSelectChangeEvent(_cachedConfig);
                    }

                    return _cachedConfig;
                }
            }
            catch (Exception ex)
            {
                // The lock is taken again because the exception may have left the first lock
                // block. The cache falls back to an empty config, so callers get an object, not an
                // exception.
                lock (_locker)
                {
                    _cachedConfig = new SelfSelectConfig();
                    LogUtil.Logger.Warn("Exception while GetConfig. ErrMsg: " + ex.Message);
                    return _cachedConfig;
                }
            }
        }

        private static SelfSelectConfig GetMergedConfig(SelfSelectConfig configToUpdate, SelfSelectConfig cachedConfig)
        {
            // A null update yields the cache unchanged, which may itself be null.
            if (configToUpdate == null)
                return cachedConfig;

            var newConfig = configToUpdate;
            // Only null fields are filled from the cache. An empty string in the update is kept
            // and clears that value.
            newConfig.CustomTags ??= cachedConfig?.CustomTags;
            newConfig.SmbRole ??= cachedConfig?.SmbRole;
            newConfig.Segment ??= cachedConfig?.Segment;
            return newConfig;
        }

        private static void FireSelfSelectChangeEvent(SelfSelectConfig config)
        {
            if (config != null)
            {
                EventHelper.FireCustomEvent(new Event
                {
                    Name = SelfSelectChanged,
                    EventArgs = config.ToJson()
                });
            }
        }
        
        private void SaveConfigToRegistry(SelfSelectConfig config)
        {
            // Failures here are logged and swallowed, so UpdateConfig still refreshes the cache
            // and returns true.
            try
            {
                string keyPath = @"HKEY_CURRENT_USER\Software\WOW6432Node\Evritra\VantageService";
                string segmentValueName = "Segment";
                string smbRoleValueName = "SMBRole";
                string customTagValueName = "CustomTags";

                // Null fields are written as empty strings rather than skipped.
                _registryHelper.WriteValue(keyPath, segmentValueName, config.Segment ?? string.Empty,
                    false, RegistryValueType.REG_SZ);
                _registryHelper.WriteValue(keyPath, smbRoleValueName, config.SmbRole ?? string.Empty,
                    false, RegistryValueType.REG_SZ);
                _registryHelper.WriteValue(keyPath, customTagValueName, config.CustomTags ?? string.Empty,
                    false, RegistryValueType.REG_SZ);
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Warn("Exception while SaveConfigToRegistry. ErrMsg: " + ex.Message);
            }
        }
    }
}
