/*
 * Produces at most one device-refresh notification per call, when the date from
 * GetDeviceRefreshAge parses and IsSystemOlderThanThreshold accepts it. Each call builds a fresh
 * DeviceRefreshAgent around the provider's infoStack, which gathers the messages of the run and
 * prints them in finally. The semaphore lets only one call per provider instance run at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.LogUtil;
using UsageReminder.Model;
using static Contracts.UsageReminderContract;

namespace UsageReminder.Services.Providers
{
    public class DeviceRefreshProvider : INotificationProvider
    {
        /// <summary>
        /// Count of one: a second call waits until the first call's finally block releases it.
        /// </summary>
        private readonly SemaphoreSlim _deviceRefreshProviderSemaphore;
        private readonly InformationStack infoStack;

        public DeviceRefreshProvider()
        {
            _deviceRefreshProviderSemaphore = new SemaphoreSlim(1);
            infoStack = new InformationStack(Constants.DeviceRefresh);
        }

        /// <summary>
        /// Gets the Notifications in Asynchronous way
        /// </summary>
        /// <returns>IEnumerable of Notifications</returns>
        public async Task<IEnumerable<Notification>> GetNotificationsAsync()
        {
            var notificationToDisplay = new List<Notification>();

            try
            {
                await _deviceRefreshProviderSemaphore.WaitAsync();
                var agent = new DeviceRefreshAgent(infoStack);
                if (agent.ShouldRun())
                {
                    string systemAge = agent.GetDeviceRefreshAge();
                    // A null or empty date string ends the call with an empty list and no log
                    // line.
                    if (!string.IsNullOrEmpty(systemAge))
                    {
                        // The string must match Constants.DeviceRefreshDateFormat exactly under
                        // the invariant culture; any other layout fails parsing and is logged
                        // instead of being guessed.
                        bool result = DateTime.TryParseExact(systemAge, Constants.DeviceRefreshDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime systemAgeSpan);
                        if (result)
                        {
                            if (agent.IsSystemOlderThanThreshold(systemAgeSpan))
                            {
                                // If NotifyRegistry throws, the catch logs it and the notification
                                // already added is still returned.
                                var notification = agent.GetNotification();
                                notificationToDisplay.Add(notification);
                                // Added to registry store for reporting
                                agent.NotifyRegistry();
                            }
                            else
                            {
                                Logger.Log(Logger.Level.Info, "Device Refresh: The system is not older for Device Refresh Notification");
                                infoStack.Append("The system is not older for Device Refresh Notification");
                            }
                        }
                        else
                        {
                            Logger.Log(Logger.Level.Info, "Device Refresh: Error Converting DateTime");
                            infoStack.Append("Error Converting DateTime in DeviceRefresh Provider");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, ex.Message);
                infoStack.Append(ex.Message);
            }
            finally
            {
                // Runs on every path, including exceptions, so the gathered messages are printed
                // and the semaphore is released.
                infoStack.PrintLogs();
                _deviceRefreshProviderSemaphore.Release();
            }
            return notificationToDisplay;
        }
    }
}
