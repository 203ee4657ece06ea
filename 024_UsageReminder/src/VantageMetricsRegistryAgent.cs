using System;
using Microsoft.Win32;
using Evritra.VantageService.Utilities.LogUtil;

namespace UsageReminder
{
    /// <summary>
    /// Writes and removes the single metrics value stored under HKCU for this app.
    /// </summary>
    internal class VantageMetricsRegistryAgent
    {
        private const string MetricsRelativePath = @"SOFTWARE\Evritra\Metrics";
        private const string MetricsKey = @"com.evritra.companion";

        /// <summary>
        /// Remove the registry info for Usage Reminder
        /// </summary>
        /// <returns></returns>
        internal bool RemoveRegistryKey()
        {
            bool bSucceeded = false;

            // RegistryView.Default keeps the view of the running process, so a 32-bit process and
            // a 64-bit process may see different keys.
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
            {
                RegistryKey key = root?.OpenSubKey(MetricsRelativePath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (key == null)
                {
                    //subkey is missing, so there is nothing to remove.
                    //see bSucceeded=true below
                }
                else
                {
                    // The second argument is false, so a missing value is ignored instead of
                    // throwing here.
                    key.DeleteValue(MetricsKey, false);
                }

                // Reached when the key is missing or the delete succeeded, so true means the value
                // is now absent.
                bSucceeded = true;
            }

            return bSucceeded;
        }

        /// <summary>
        /// Set registry for metrics export
        /// </summary>
        /// <param name="value"></param>
        internal void SetRegistryValue(string value)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                {
                    RegistryKey key = root?.OpenSubKey(MetricsRelativePath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (key == null)
                    {
                        // Creates the whole path if it is missing, so the first write on a new
                        // profile still succeeds.
                        key = root.CreateSubKey(MetricsRelativePath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                    key?.SetValue(MetricsKey, value);
                }
            }
            catch (Exception exception)
            {
                // Failures are only logged; the caller gets no result.
                Logger.Log(Logger.Level.Warn, "Exception while SetRegistryValue. ErrMsg:" + exception.Message);
            }
        }
    }
}
