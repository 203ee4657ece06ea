/*
 * Maintains device tags, which are name-value pairs written both to one registry key and to the
 * in-memory Device.Tag.DeviceTags map. UpdateDeviceTags refreshes hardware tags and per-client
 * offline web app version tags on a background task. The static constructor also reruns the web
 * app refresh whenever UpdateManager raises WebAppUpdateCompleted. All writes and deletes take one
 * lock so the registry and the map change together. Web app tags are reconciled per client:
 * expected tags are written first, then any registry tag with that client's prefix that is no
 * longer expected is removed.
 */
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.RegistryUtil;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace GarneVel.CoreAddin.DeviceTags
{
    public class DeviceTagsExtension
    {
        private const string VantageTagKey = @"HKLM\SOFTWARE\Evritra\VantageService\DeviceTags";

        private static readonly object DeviceTagLock = new object();

        /// <summary>
        /// Runs on first use of this class, so web app tags start following update completion only
        /// after something has touched this type.
        /// </summary>
        static DeviceTagsExtension()
        {
            UpdateManager.WebAppUpdateCompleted += UpdateWebAppVersionTags;
        }

        public static void UpdateDeviceTags()
        {
            Task.Run(() =>
            {
                // One try covers both steps, so a failure in the hardware tags also skips the web
                // app tags for this run.
                try
                {
                    UpdateHardwareDeviceTags();
                    UpdateWebAppVersionTags();
                }
                catch (System.Exception ex)
                {
                    LogUtil.Logger.Warn($"Failed to refresh feature tags: {ex.Message}");
                }
            });
        }

        public static void UpdateWebAppVersionTags()
        {
            try
            {
                var clients = UpdateScheduler.GetClientsCloudSettings();
                // A null client list leaves every existing web app tag in place.
                if (clients == null) return;
                foreach (var client in clients)
                {
                    // The per-client try keeps one failing client from blocking the others.
                    try
                    {
                        // The lookup uses the lowercased id, but the tag names keep the original
                        // casing. Tag comparisons below ignore case.
                        var versions = UpdateManager.GetEffectiveWebAppVersions(client.Id.ToLowerInvariant());
                        UpdateWebAppTagsForClient(client.Id, versions);
                    }
                    catch (System.Exception ex)
                    {
                        LogUtil.Logger.Warn($"Failed to update WebApp version tags for client {client.Id}: {ex.Message}");
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Warn($"Failed to update WebApp version device tags: {ex.Message}");
            }
        }

        private static void UpdateHardwareDeviceTags()
        {
            var memoryUsage = Device.MemoryUsage;
            // A missing memory reading gives 0 and the tag "0". Otherwise bytes become GiB rounded
            // to one decimal: 8,589,934,592 bytes is 8.0, written "8", and 6,979,321,856 bytes is
            // 6.5, written "6.5".
            var total = memoryUsage != null
                ? (ulong)memoryUsage.TotalSizeInBytes
                : 0UL;
            var sizeInGb = total > 0UL
                ? System.Math.Round(total / (1024.0 * 1024 * 1024), 1)
                : 0.0;
            var tag = new Dictionary<string, string>
            {
                { "Device.Memory.TotalSizeInGB", sizeInGb.ToString(CultureInfo.InvariantCulture) }
            };
            // bool.ToString writes "True" or "False".
            tag.Add("Device.DiscreteGPU.Any", GraphicsCardDetector.HasDiscreteGraphicsCard().ToString());
            tag.Add("Device.NPU.Any", NpuDetector.HasNpu().ToString());

            foreach (var pair in tag)
            {
                UpdateDeviceTag(pair.Key, pair.Value);
            }
        }

        private static void UpdateDeviceTag(string tagName, string tagValue)
        {
            lock (DeviceTagLock)
            {
                Device.Registry.WriteValue(VantageTagKey,
                    tagName,
                    tagValue,
                    false);

                // The in-memory map is updated after the registry write. If that write throws, the
                // map stays unchanged.
                Device.Tag.DeviceTags[tagName] = tagValue;
            }
        }

        private static void RemoveDeviceTag(string tagName)
        {
            lock (DeviceTagLock)
            {
                Device.Registry.DeleteValue(VantageTagKey, tagName, false);
                Device.Tag.DeviceTags.Remove(tagName);
            }
        }

        private static void UpdateWebAppTagsForClient(string clientId, Dictionary<string, string> versions)
        {
            // For client "Abc" and version key "app1", the tag is "OfflineWebApp.Abc.app1". Two
            // version keys that differ only by case make ToDictionary throw, and the caller's
            // per-client catch logs the error.
            var expectedTags = versions.ToDictionary(kv => $"OfflineWebApp.{clientId}.{kv.Key}", kv => kv.Value, System.StringComparer.OrdinalIgnoreCase);

            foreach (var tag in expectedTags)
            {
                UpdateDeviceTag(tag.Key, tag.Value);
            }

            // Read back after writing, so the set includes the tags just written. Those are
            // filtered out by the expected-key check.
            var oldTags = GetAllWebappsTags(clientId);
            // Filters a set that is already loaded, so the deletes in the loop below do not
            // disturb the enumeration.
            var orphanedTags = oldTags.Where(tagName => !expectedTags.ContainsKey(tagName));

            foreach (var tagName in orphanedTags)
            {
                RemoveDeviceTag(tagName);
            }
        }

        private static HashSet<string> GetAllWebappsTags(string clientId)
        {
            var clientPrefix = $"OfflineWebApp.{clientId}.";
            var result = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var cachedTags = new RegistryHelper().QueryAll(VantageTagKey, false);

            // With no tag key data, the set is empty and nothing gets removed.
            if (cachedTags == null) return result;

            // The prefix ends with a dot, so client "A" does not match the tags of client "AB".
            foreach (var kv in cachedTags.Where(keyValue => keyValue.Key.StartsWith(clientPrefix, StringComparison.OrdinalIgnoreCase)))
            {
                result.Add(kv.Key);
            }

            return result;
        }
    }
}
