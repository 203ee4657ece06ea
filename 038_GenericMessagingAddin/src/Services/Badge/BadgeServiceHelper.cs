using System;
using System.Threading.Tasks;
using GenericMessagingAddin.PayloadTypes.NotificationCenterContract;
using GenericMessagingAddin.Services.NotificationCenter;
using GenericMessagingAddin.Shared.Utilities;
using Microsoft.Win32;

namespace GenericMessagingAddin.Services.Badge
{
    /// <summary>
    /// The notification center's state (on or off, HKCU) and its badge: the count of unread notifications, told to
    /// the clients as the event NotificationCenter_BadgeCount when it changes.
    /// </summary>
    public class BadgeServiceHelper
    {
        private const string Key = @"Software\Evritra\GenericMessagingAddin";
        private static readonly Lazy<BadgeServiceHelper> Instance = new Lazy<BadgeServiceHelper>(() => new BadgeServiceHelper());
        private int _count = -1;

        public static BadgeServiceHelper GetInstance() => Instance.Value;

        public bool GetBadgeState()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Key))
            {
                return !(key?.GetValue("NotificationCenterEnabled") is int value) || value != 0;
            }
        }

        public Task SetBadgeState(bool enable)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Key))
            {
                key.SetValue("NotificationCenterEnabled", enable ? 1 : 0, RegistryValueKind.DWord);
            }

            UpdateBadges();
            return Task.CompletedTask;
        }

        public void UpdateBadges()
        {
            var count = GetBadgeState() ? NotificationCenterAgent.GetInstance().GetNotificationsCount(NotificationCategory.Unread, Constants.SearchNotificationMessageType.All) : 0;
            if (count != _count)
            {
                _count = count;
                Task.Run(() => CustomEventHelper.FireCustomEvent("NotificationCenter_BadgeCount", count.ToString()));
            }
        }
    }
}
