/*
 * Reads per-category message history stored under the current user's registry. It answers two
 * questions: how many promotional timestamps fall within a given number of days, and when
 * promotional messages were last shown. Both answers depend on a flag read from cloud settings
 * when the eagerly created singleton is constructed; while the flag is false, the count is 0 and
 * the last-shown lookup returns false. Registry keys are opened read-only, and read failures are
 * logged and turned into 0 or false rather than thrown.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Security.Principal;

namespace GenericMessagingAddin.Utilities
{
    /// <summary>
    /// Reads UDC message history from registry to get promotional message count
    /// </summary>
    public class UdcMessageHistoryReader
    {
        /// <summary>
        /// Created during type initialization, so Initialize, and any AddinEnvironment.Setup call
        /// it makes, run before the first use of Instance.
        /// </summary>
        public static UdcMessageHistoryReader Instance { get; } = new UdcMessageHistoryReader();

        private const string MessagingPluginRegistryPath = @"SOFTWARE\Evritra\UDC\Plugins\MessagingPlugin\ToastStatus";
        private const string PromotionalCategory = "promotional";

        /// <summary>
        /// Defaults to false; only a parseable true or false from cloud settings changes it, and
        /// nothing in this class changes it after construction.
        /// </summary>
        private bool _enableReadUDCHistory = false;

        private UdcMessageHistoryReader()
        {
            Initialize();
        }

        /// <summary>
        /// Gets the count of promotional messages in the last X days
        /// </summary>
        /// <param name="numberOfDays">Number of days to look back</param>
        /// <returns>Count of promotional messages</returns>
        public int GetPromotionalMessagesInLastDays(int numberOfDays)
        {
            if (!_enableReadUDCHistory)
            {
                LogUtil.Logger.Info("Reading UDC history is disabled. Returning 0 for promotional messages.");
                return 0;
            }

            return GetCategoryMessagesInLastDays(PromotionalCategory, numberOfDays);
        }

        public bool TryGetPromotionalMessagesLastShownTime(out DateTime lastShownTime)
        {
            lastShownTime = DateTime.MinValue;

            if (!_enableReadUDCHistory)
            {
                LogUtil.Logger.Info("Reading UDC history is disabled. Cannot get last shown time for promotional messages.");
                return false;
            }

            try
            {
                string keyPath = $@"{MessagingPluginRegistryPath}\{PromotionalCategory}";
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath, false)) // false remains for read-only
                {
                    if (key == null)
                    {
                        LogUtil.Logger.Warn($"UDC Promotional category registry key not found.");
                        return false;
                    }

                    // GetValue returns the given default for a missing value, and the as cast
                    // gives null for non-string data such as a DWORD, so both cases count as not
                    // found.
                    string lastShownTimeStr = key.GetValue("LastShownTime", string.Empty) as string;
                    if (string.IsNullOrEmpty(lastShownTimeStr))
                    {
                        LogUtil.Logger.Warn($"UDC LastShownTime value not found.");
                        return false;
                    }

                    // Parsed with the invariant culture; an unparsable string falls through to the
                    // final return false, with lastShownTime left at DateTime.MinValue.
                    if (DateTime.TryParse(lastShownTimeStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out lastShownTime))
                    {
                        LogUtil.Logger.Info($"Last UDC shown time for promotional messages: {lastShownTime}");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error reading promotional category: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Sets up AddinEnvironment itself when no cloud settings exist yet, then reads the flag; a
        /// missing, blank or non-boolean setting leaves reading disabled.
        /// </summary>
        private void Initialize()
        {
            try
            {
                if (AddinEnvironment.CloudSettings == null)
                {
                    AddinEnvironment.Setup("GenericMessagingAddin");
                }

                if (AddinEnvironment.CloudSettings != null)
                {
                    string boolString = AddinEnvironment.CloudSettings["UDCMigration.EnableReadUDCHistory"];
                    if (!string.IsNullOrWhiteSpace(boolString) && bool.TryParse(boolString, out var res))
                    {
                        _enableReadUDCHistory = res;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Read MinValue failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets the count of messages in a specific category within the last X days
        /// </summary>
        /// <param name="category">Message category</param>
        /// <param name="numberOfDays">Number of days to look back</param>
        /// <returns>Count of messages in the specified category</returns>
        private int GetCategoryMessagesInLastDays(string category, int numberOfDays)
        {
            // The cutoff uses local time. Example: numberOfDays 7 at noon sets the cutoff to noon
            // seven days earlier, and a timestamp exactly at the cutoff still counts. A negative
            // number moves the cutoff into the future.
            var cutoffDate = DateTime.Now.AddDays(-numberOfDays);

            try
            {
                string keyPath = $@"{MessagingPluginRegistryPath}\{category}";
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath, false))
                {
                    if (key == null)
                    {
                        LogUtil.Logger.Warn($"UDC {category} category registry key not found.");
                        return 0;
                    }

                    string timeStampsStr = key.GetValue("timeStamps", string.Empty) as string;
                    if (string.IsNullOrEmpty(timeStampsStr))
                    {
                        LogUtil.Logger.Warn($"UDC timeStamps value for category '{category}' not found.");
                        return 0;
                    }

                    // Entries are separated by semicolons; empty or unparsable entries, such as
                    // the one after a trailing separator, are skipped and do not fail the whole
                    // count.
                    string[] timeStamps = timeStampsStr.Split(';');
                    int count = 0;

                    foreach (string timeStampStr in timeStamps)
                    {
                        if (DateTime.TryParse(timeStampStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime timeStamp))
                        {
                            if (timeStamp >= cutoffDate)
                            {
                                count++;
                            }
                        }
                    }

                    LogUtil.Logger.Info($"Found {count} UDC messages in category '{category}' in the last {numberOfDays} days.");
                    return count;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error reading category {category}: {ex.Message}");
                return 0;
            }
        }
    }
}
