using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Evritra.VantageService.Utilities;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.PayloadTypes.NotificationCenterContract;
using GenericMessagingAddin.Shared;
using Microsoft.Win32;

namespace GenericMessagingAddin.Services.NotificationCenter
{
    public static class Constants
    {
        public enum SearchNotificationMessageType
        {
            All,
            WindowsToastMessage,
            /// <summary>In-app (text) messages: all but the toasts.</summary>
            OnlyText,
        }
    }

    /// <summary>One entry of the notification center.</summary>
    public class NotificationItem
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string Category { get; set; }
        public string MessageType { get; set; }
        public string Association { get; set; }
        public NotificationActions Actions { get; set; }
        public bool IsRead { get; set; }
        public DateTime Time { get; set; }
        public string Reason { get; set; }
    }

    public class ReadInappMessage
    {
        public Guid MessageId { get; set; }
    }

    /// <summary>
    /// The notification center: the notifications added (by callers, or toasts not seen in time), kept in
    /// notifications.json, listed, read and deleted.
    /// </summary>
    public class NotificationCenterAgent
    {
        private const string ToastMessageType = "WindowsToastMessage";
        private static readonly Lazy<NotificationCenterAgent> Instance = new Lazy<NotificationCenterAgent>(() => new NotificationCenterAgent());
        private readonly JsonFileStore<NotificationItem> _store = new JsonFileStore<NotificationItem>("notifications.json");

        public static NotificationCenterAgent GetInstance() => Instance.Value;

        public string CurrentNotificationCenterVersion { get; set; }

        public bool AddNotification(AddNotificationRequest request)
        {
            if (!Guid.TryParse(request.Id, out var id))
            {
                return false;
            }

            return Add(new NotificationItem { Id = id, Title = request.Title, Content = request.Content, Category = request.Category, MessageType = ToastMessageType, Actions = request.Actions });
        }

        public bool AddNotification(Message message, string reason) => AddNotificationWithoutSubstitution(message, reason);

        /// <summary>Adds the message as it stands (its placeholders already filled): title and content from its toast texts.</summary>
        public bool AddNotificationWithoutSubstitution(Message message, string reason)
        {
            var texts = new List<string>();
            try
            {
                var xml = new XmlDocument();
                xml.LoadXml(message.TemplateData ?? string.Empty);
                texts.AddRange(xml.GetElementsByTagName("text").Cast<XmlNode>().Select(n => n.InnerText));
            }
            catch (XmlException ex)
            {
                LogUtil.Logger.Warn($"Notification {message.Id}: template is not a toast: {ex.Message}");
            }

            return Add(new NotificationItem
            {
                Id = message.Id,
                Title = texts.FirstOrDefault() ?? message.Title,
                Content = string.Join("\n", texts.Skip(1)),
                Category = message.Category,
                MessageType = message.MessageType,
                Association = message.Association,
                Reason = reason,
            });
        }

        public IEnumerable<NotificationItem> GetNotifications(NotificationCategory category, Constants.SearchNotificationMessageType type)
        {
            return _store.Read().Where(x => Matches(x, category, type)).OrderByDescending(x => x.Time).ToList();
        }

        public int GetNotificationsCount(NotificationCategory category, Constants.SearchNotificationMessageType type) => GetNotifications(category, type).Count();

        public NotificationItem GetSingleNotification(Guid id) => _store.Read().FirstOrDefault(x => x.Id == id);

        public void DeleteNotifications(List<Guid> ids)
        {
            _store.Update(list => list.RemoveAll(x => ids.Contains(x.Id)));
            BadgeServiceHelperUpdate();
        }

        /// <summary>Deletes each item; false when an id is malformed or not there.</summary>
        public bool DeleteNotifications(DeleteNotificationRequestItem[] items)
        {
            var ids = items.Select(i => Guid.TryParse(i?.Id, out var id) ? id : Guid.Empty).ToList();
            var deleted = _store.Update(list => list.RemoveAll(x => ids.Contains(x.Id)));
            BadgeServiceHelperUpdate();
            return deleted == ids.Count && !ids.Contains(Guid.Empty);
        }

        public void SetNotificationToRead(List<Guid> ids) => SetNotificationToReadAndReturnInappMsgs(ids);

        /// <summary>Marks the notifications read; returns the in-app messages among them that were unread.</summary>
        public List<ReadInappMessage> SetNotificationToReadAndReturnInappMsgs(List<Guid> ids)
        {
            var read = _store.Update(list =>
            {
                var changed = list.Where(x => ids.Contains(x.Id) && !x.IsRead).ToList();
                changed.ForEach(x => x.IsRead = true);
                return changed;
            });
            BadgeServiceHelperUpdate();
            return read.Where(x => !ToastMessageType.Equals(x.MessageType, StringComparison.OrdinalIgnoreCase)).Select(x => new ReadInappMessage { MessageId = x.Id }).ToList();
        }

        public bool NeedMessageCenterPromoTile() => "true".Equals(AddinData.GetSetting("MessageCenterPromoTile"), StringComparison.OrdinalIgnoreCase);

        public bool NeedMessageCenterPromoTextTile() => "true".Equals(AddinData.GetSetting("MessageCenterPromoTextTile"), StringComparison.OrdinalIgnoreCase);

        private bool Add(NotificationItem item)
        {
            item.Time = DateTime.Now;
            _store.Update(list =>
            {
                list.RemoveAll(x => x.Id == item.Id);
                list.Add(item);
                return list.Count;
            });
            BadgeServiceHelperUpdate();
            return true;
        }

        private static void BadgeServiceHelperUpdate() => Badge.BadgeServiceHelper.GetInstance().UpdateBadges();

        private static bool Matches(NotificationItem item, NotificationCategory category, Constants.SearchNotificationMessageType type)
        {
            var isToast = ToastMessageType.Equals(item.MessageType, StringComparison.OrdinalIgnoreCase);
            if ((type == Constants.SearchNotificationMessageType.WindowsToastMessage && !isToast) || (type == Constants.SearchNotificationMessageType.OnlyText && isToast))
            {
                return false;
            }

            return category == NotificationCategory.All || (category == NotificationCategory.Read) == item.IsRead;
        }
    }

    /// <summary>Remembers when a notification center client first asked for its notifications (HKCU).</summary>
    public class NotificationCenterSettings
    {
        public static NotificationCenterSettings Instance { get; } = new NotificationCenterSettings();

        public void SetFirstGetNotificationRequest()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Evritra\GenericMessagingAddin"))
            {
                if (key.GetValue("FirstGetNotificationRequest") == null)
                {
                    key.SetValue("FirstGetNotificationRequest", DateTime.Now.ToString("o"));
                }
            }
        }
    }
}
