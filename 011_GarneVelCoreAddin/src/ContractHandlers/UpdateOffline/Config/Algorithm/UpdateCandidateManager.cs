/*
 * Loads and saves the per-app rollout cache, a JSON file that maps each component name to
 * candidate ids and their UpdateCandidate records. The constructor reads the file once.
 * GetCandidates and UpdateCandidates work on the in-memory map. CacheCandidates writes back only
 * when the serialized text differs from what was last read or written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm
{
    public class UpdateCandidateManager
    {
        private readonly string _cachePath;

        /// <summary>
        /// Outer key is the component name; inner key is the candidate id built from Filter and
        /// Version.
        /// </summary>
        public Dictionary<string, Dictionary<string, UpdateCandidate>> _candidates;

        private string _currentContent;

        public UpdateCandidateManager(string appId)
        {
            // A read or parse failure is logged, and the empty map created first is kept.
            try
            {
                _candidates = new Dictionary<string, Dictionary<string, UpdateCandidate>>();

                _cachePath =
                    VantageConfigUtil.ConfigurationRoot + @"\SystemData\UICacheConfig\" + appId +
                    @"\ChoiceCache.json";

                if (File.Exists(_cachePath))
                {
                    _currentContent = File.ReadAllText(_cachePath);
                    if (!string.IsNullOrWhiteSpace(_currentContent))
                    {
                        // Content that deserializes to null leaves _candidates null, which makes
                        // later updates and saves do nothing.
                        _candidates = Serialization<Dictionary<string, Dictionary<string, UpdateCandidate>>>.FromJson(_currentContent);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        public Dictionary<string, UpdateCandidate> GetCandidates(string componentName)
        {
            // Returns the stored dictionary itself, so the caller's changes go straight into the
            // map. An unknown name gets a new dictionary that is not stored until UpdateCandidates
            // is called.
            if (_candidates?.TryGetValue(componentName, out var item) ?? false)
            {
                return item;
            }
            else
            {
                return new Dictionary<string, UpdateCandidate>();
            }
        }

        public void UpdateCandidates(string componentName, Dictionary<string, UpdateCandidate> candidates)
        {
            if (_candidates == null)
            {
                return;
            }

            _candidates[componentName] = candidates;
        }

        public void CacheCandidates()
        {
            try
            {
                if (_candidates == null)
                {
                    return;
                }

                var cachedContent = SerializeUtil.ToIntentedJson(_candidates);

                // Comparing against the text as read means a file formatted differently from
                // ToIntentedJson is rewritten once even when its data is unchanged.
                if (_currentContent != cachedContent)
                {
                    // If the write fails, for example because the folder is missing, the error is
                    // only logged; _currentContent keeps the old text, so the next call tries
                    // again.
                    File.WriteAllText(_cachePath, cachedContent);
                    _currentContent = cachedContent;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Failed to cache candidates: " + ex.Message);
            }
        }
    }
}
