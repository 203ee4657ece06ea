/*
 * Reads and bumps a per-notification display count kept in the registry through RegistryAgent,
 * keyed by notification id. Read failures are logged and count as 0.
 */
using System;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;

namespace UsageReminder.Services
{
    public class NotificationSettingsAgent
    {
        private RegistryAgent _registryAgent = new RegistryAgent();
        public int GetDisplayCount(string notificationId)
        {
            int display = 0;
            try
            {
                display = _registryAgent.GetDisplayCount(notificationId);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, "Recommended Notifications : Exception caught while getting DisplayCount read time, error message: " + ex.Message);
            }
            return display;
        }

        /// <summary>
        /// Read-modify-write: with a stored count of 2 the value written is "3", and if the read
        /// fails the count restarts at "1". Write failures are logged, not thrown.
        /// </summary>
        public void IncrementDisplayCount(string notificationId)
        {
            int displayCount = GetDisplayCount(notificationId);
            displayCount++;

            try
            {
                _registryAgent.SetRegistryValues(notificationId, displayCount.ToString());
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, "Exception caught while setting NotificationId, error message: " + ex.Message);
            }
        }
    }
}
