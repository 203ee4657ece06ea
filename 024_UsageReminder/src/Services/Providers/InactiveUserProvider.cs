/*
 * Picks one recommended notification for users who have not opened the app for a while and records
 * that it was shown. GetNotificationsAsync checks the usage agent's ShouldRun, then compares the
 * days since last launch against one of two thresholds, chosen by the first-launch state.
 * GetNotification asks GetNotifications for the enabled candidate with the smallest display count
 * and, if one exists, raises that count and stores the current time as the last launch date. All
 * agents and the infoStack are built once per provider and shared by every call; the semaphore
 * keeps calls from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.CoreTypes.Models.AppTagList;
using Evritra.VantageService.Utilities.LogUtil;
using UsageReminder.Model;
using static Contracts.UsageReminderContract;

namespace UsageReminder.Services.Providers
{
    public class InactiveUserProvider : INotificationProvider
    {
        private readonly SemaphoreSlim _inactiveUserProviderSemaphore;
        private readonly UsageReminderAgent _usageReminderAgent;
        /// <summary>
        /// Supplies the day count since last launch and the first-launch state that choose the
        /// threshold.
        /// </summary>
        private readonly AppStateFileAgent _fileAgent;
        /// <summary>
        /// Used for writing display counts; GetNotifications reads counts through its own local
        /// instance.
        /// </summary>
        private readonly NotificationSettingsAgent _notificationSettingsAgent;
        private readonly InformationStack infoStack;

        /// <summary>
        /// Each nested class pairs a notification Id with a launch string whose messageId query
        /// value is that same Id.
        /// </summary>
        internal static class EmbeddedNotifications
        {
            public static class CheckArticles
            {
                public const string Id = "CheckArticles";

                public const string Protocol = "evritra-companion:PARAM?FeatureId=4A2BD08F-15C4-49CA-BB7D-B0F18F4F7815&referrer=RecommendedNotifications&messageId=CheckArticles";
            }

            public static class CheckForSystemUpdates
            {
                public const string Id = "CheckForSystemUpdates";

                public const string Protocol = "evritra-companion:PARAM?FeatureId=E40B12CE-C5DD-4571-BBC6-7EA5879A8472&referrer=RecommendedNotifications&messageId=CheckForSystemUpdates";
            }

            public static class CheckWhatsNew
            {
                public const string Id = "CheckWhatsNew";

                public const string Protocol = "evritra-companion:PARAM?referrer=RecommendedNotifications&messageId=CheckWhatsNew";
            }

            public static class TryHardwareScan
            {
                public const string Id = "TryHardwareScan";

                public const string Protocol = "evritra-companion:PARAM?FeatureId=CCCD4009-AAE7-4014-8F5D-5AEC2585F503&referrer=RecommendedNotifications&messageId=TryHardwareScan";
            }
        }

        /// <summary>
        /// Member names equal the Id constants above, which IncrementDisplayCount relies on:
        /// TryHardwareScan.ToString() gives "TryHardwareScan", the same key GetDisplayCount reads.
        /// Value 0 has no member; it only appears as the fallback in GetNotification, which then
        /// returns before incrementing.
        /// </summary>
        public enum EmbeddedNotificationsType
        {
            TryHardwareScan = 1,
            CheckForSystemUpdates = 2,
            CheckWhatsNew = 3,
            CheckArticles = 4
        }

        /// <summary>
        /// {0} takes an Id. For example, CheckWhatsNew gives
        /// "EvritraCompanionAppAddin.Notifications.CheckWhatsNew.IsEnabled".
        /// </summary>
        private const string notificationSetting = "EvritraCompanionAppAddin.Notifications.{0}.IsEnabled";

        /// <summary>
        /// Every agent shares the one infoStack tagged Constants.UsageReminder, so their messages
        /// print together.
        /// </summary>
        public InactiveUserProvider()
        {
            infoStack = new InformationStack(Constants.UsageReminder);
            _inactiveUserProviderSemaphore = new SemaphoreSlim(1);
            _usageReminderAgent = new UsageReminderAgent(infoStack);
            _fileAgent = new AppStateFileAgent(infoStack);
            _notificationSettingsAgent = new NotificationSettingsAgent();
        }

        /// <summary>
        /// Pairs a notification with its type so the type survives selection and can drive the
        /// display-count increment.
        /// </summary>
        private Tuple<Notification, EmbeddedNotificationsType> GenerateMessageQueueRequest(Notification messageQueueRequest, EmbeddedNotificationsType notificationType)
        {
            return new Tuple<Notification, EmbeddedNotificationsType>(messageQueueRequest, notificationType);
        }

        /// <summary>
        /// This function is to retrieve the toast notificaiton with least displayed count.
        /// </summary>
        /// <returns>Returns the recommended notification to be displayed</returns>
        public Tuple<Notification, EmbeddedNotificationsType> GetNotifications()
        {
            AppAndTagCollection appAndTagCollection = _usageReminderAgent.GetAppTagCollection();
            //Dictionary to hold the notifcaiton id and its display amount
            var notificationDictionary = new Dictionary<Tuple<Notification, EmbeddedNotificationsType>, int>();

            var notificationSettingsAgent = new NotificationSettingsAgent();

            // A null collection skips the hardware-scan and system-update candidates, while the
            // other two are still considered.
            if (appAndTagCollection != null)
            {
                // Any tag whose key equals IsMsCiRequiredKey, ignoring case, removes the
                // hardware-scan and system-update candidates.
                bool isMsCIRequired = appAndTagCollection.Tags.Any(t => t.Key.Equals(Constants.IsMsCiRequiredKey, StringComparison.OrdinalIgnoreCase));

                if (!isMsCIRequired)
                {
                    //Check if Try Harware Scan notification is enabled
                    string tryHardwareScanNotification = AddinSettingsAgent.GetSettings(string.Format(notificationSetting, EmbeddedNotifications.TryHardwareScan.Id));
                    // Only the exact string "true" enables a candidate; any other value, including
                    // "True", leaves it out.
                    if (tryHardwareScanNotification == "true")
                    {
                        var HSmessageQueueRequest = GenerateMessageQueueRequest(new Notification() { Id = Constants.TryHardwareScanMessageId }, EmbeddedNotificationsType.TryHardwareScan);
                        // Each key is a new Tuple around a new Notification, so keys never collide
                        // and Add does not throw for duplicates.
                        notificationDictionary.Add(HSmessageQueueRequest, notificationSettingsAgent.GetDisplayCount(EmbeddedNotifications.TryHardwareScan.Id));
                    }

                    string checkForSystemUpdateNotificaiton = AddinSettingsAgent.GetSettings(string.Format(notificationSetting, EmbeddedNotifications.CheckForSystemUpdates.Id));
                    if (checkForSystemUpdateNotificaiton == "true")
                    {
                        var SUmessageQueueRequest = GenerateMessageQueueRequest(new Notification() { Id = Constants.CheckForSystemUpdatesMessageId }, EmbeddedNotificationsType.CheckForSystemUpdates);
                        notificationDictionary.Add(SUmessageQueueRequest, notificationSettingsAgent.GetDisplayCount(EmbeddedNotifications.CheckForSystemUpdates.Id));
                    }
                }
            }

            // These two candidates are checked regardless of the app tag collection.
            string checkWhatsNewNotification = AddinSettingsAgent.GetSettings(string.Format(notificationSetting, EmbeddedNotifications.CheckWhatsNew.Id));
            if (checkWhatsNewNotification == "true")
            {
                var WNmessageQueueRequest = GenerateMessageQueueRequest(new Notification() { Id = Constants.CheckWhatsNewMessageId }, EmbeddedNotificationsType.CheckWhatsNew);
                notificationDictionary.Add(WNmessageQueueRequest, notificationSettingsAgent.GetDisplayCount(EmbeddedNotifications.CheckWhatsNew.Id));
            }

            string checkArticleNotification = AddinSettingsAgent.GetSettings(string.Format(notificationSetting, EmbeddedNotifications.CheckArticles.Id));
            if (checkArticleNotification == "true")
            {
                var CAmessageQueueRequest = GenerateMessageQueueRequest(new Notification() { Id = Constants.CheckArticlesMessageId }, EmbeddedNotificationsType.CheckArticles);
                notificationDictionary.Add(CAmessageQueueRequest, notificationSettingsAgent.GetDisplayCount(EmbeddedNotifications.CheckArticles.Id));
            }
            // Sorts candidates by display count and takes the first; with counts 3, 1 and 5 the
            // candidate with count 1 wins. Equal counts keep the dictionary's enumeration order
            // because OrderBy is stable. With no candidate enabled the result is null.
            return notificationDictionary.OrderBy(x => x.Value).Select(x => x.Key).FirstOrDefault();
        }

        /// <summary>
        /// This function is to retrieve the recommended Toast Notifications.
        /// </summary>
        /// <returns>Returns List of Notifications to be displayed</returns>
        public async Task<IEnumerable<Notification>> GetNotificationsAsync()
        {
            var notificationToDisplay = new List<Notification>();
            try
            {
                await _inactiveUserProviderSemaphore.WaitAsync();
                if (_usageReminderAgent.ShouldRun())
                {
                    Logger.Log(Logger.Level.Info, "Recommended Notifications : The check to displaty Toast Notifications is successfull");
                    int daysElapsed = _fileAgent.GetDaysSinceLastAppLaunch();
                    bool isFirstTimeLaunched = _fileAgent.WhetherFirstTimeLaunched();

                    // With the first-launch state set, InactiveThrosholdFrequency is the
                    // threshold; otherwise FirstMessageFrequency. For example, with a threshold of
                    // 7, seven days elapsed qualifies and six do not.
                    if (isFirstTimeLaunched && daysElapsed >= Constants.InactiveThrosholdFrequency)
                    {
                        Notification notification = GetNotification();
                        if (notification != null)
                        {
                            notificationToDisplay.Add(notification);
                        }
                    }
                    else if (!isFirstTimeLaunched && daysElapsed >= Constants.FirstMessageFrequency)
                    {
                        Notification notification = GetNotification();
                        if (notification != null)
                        {
                            notificationToDisplay.Add(notification);
                        }
                        // The flag is written as "true" whether or not a notification was found.
                        var registryAgent = new RegistryAgent();
                        registryAgent.SetRegistryValues(Constants.IsFirstTimeLaunched, "true");
                    }
                    else
                    {
                        Logger.Log(Logger.Level.Info, "Recommended Notifications : The days elapsed to display the Toast Notification ditn't reached the threshold");
                        infoStack.Append("The days elapsed to display the Toast Notification ditn't reached the threshold");
                    }
                }
                else
                {
                    Logger.Log(Logger.Level.Info, "Recommended Notifications : The check to displaty Toast Notifications is not successfull");
                    infoStack.Append("The check to displaty Toast Notifications is not successfull");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged here; infoStack receives nothing from this catch.
                Logger.Log(Logger.Level.Error, ex.Message);
            }
            finally
            {
                // Runs on every path so the logs are flushed and the semaphore slot is freed.
                infoStack.PrintLogs();
                _inactiveUserProviderSemaphore.Release();
            }
            return notificationToDisplay;
        }

        /// <summary>
        /// This function is to retrieve the recommended Toast Notification and count its display.
        /// </summary>
        /// <returns>Returns the notification to display</returns>
        private Notification GetNotification()
        {
            // A null result from GetNotifications makes both parts fall back: notification null,
            // type default.
            var data = GetNotifications();
            Notification notifications = data?.Item1;
            EmbeddedNotificationsType notificationType = data?.Item2 ?? default(EmbeddedNotificationsType);
            if (notifications == null)
            {
                Logger.Log(Logger.Level.Info, "Recommended Notifications : None of the Notifications are enabled in IMController Subscription file to display");
                infoStack.Append("None of the Notifications are enabled in IMController Subscription file to display");
                return null;
            }
            // The count is raised as soon as a notification is selected, before the caller
            // receives it.
            IncrementDisplayCount(notificationType);

            return notifications;
        }

        /// <summary>
        /// Stores the new count under the enum name and writes the current local time, formatted
        /// with Constants.DateTimeFormat, as RegistryLastAppLaunchDate.
        /// </summary>
        private void IncrementDisplayCount(EmbeddedNotificationsType notificationType)
        {
            _notificationSettingsAgent.IncrementDisplayCount(notificationType.ToString());

            var registryAgent = new RegistryAgent();
            registryAgent.SetRegistryValues(Constants.RegistryLastAppLaunchDate, DateTime.Now.ToString(Constants.DateTimeFormat));
        }
    }
}
