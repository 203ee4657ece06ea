using System;
using Evritra.VantageService.Utilities.SerializeUtil;
using GenericMessagingAddin.PayloadTypes.Messaging.QueueMessageCommand;
using Newtonsoft.Json;

namespace GenericMessagingAddin.PayloadTypes.NotificationCenterContract
{
    public enum GetNotificationType
    {
        Content,
        Count,
    }

    /// <summary>Which notifications a read asks for.</summary>
    public enum NotificationCategory
    {
        All,
        Unread,
        Read,
    }

    public class GetNotificationRequest : Serialization<GetNotificationRequest>
    {
        public GetNotificationType? Type { get; set; }
        public NotificationCategory? Category { get; set; }
    }

    public class GetNotificationRequestEx : Serialization<GetNotificationRequestEx>
    {
        public string Version { get; set; }
        public GetNotificationRequest Data { get; set; }
    }

    public class SingleNotificationData
    {
        public string Id { get; set; }
    }

    public class GetSingleNotificationRequestEx : Serialization<GetSingleNotificationRequestEx>
    {
        public string Version { get; set; }
        public SingleNotificationData Data { get; set; }
    }

    /// <summary>Version 1 delete: {"MessageIds":[...]}; null when the payload is not that.</summary>
    public class DeleteNotificationRequest : Serialization<DeleteNotificationRequest>
    {
        public string[] MessageIds { get; set; }

        public static DeleteNotificationRequest FromString(string payload) => TryFromJson<DeleteNotificationRequest>(payload);

        internal static T TryFromJson<T>(string payload) where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(payload ?? string.Empty);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    public class DeleteNotificationRequestV2 : Serialization<DeleteNotificationRequestV2>
    {
        public string Version { get; set; }
        public string[] MessageIds { get; set; }
    }

    public class DeleteNotificationRequestItem
    {
        public string Id { get; set; }
    }

    public class DeleteNotificationRequestV3 : Serialization<DeleteNotificationRequestV3>
    {
        public string Version { get; set; }
        public DeleteNotificationRequestItem[] RequestItems { get; set; }
    }

    public class ReadNotificationRequest : Serialization<ReadNotificationRequest>
    {
        public string[] MessageIds { get; set; }

        public static ReadNotificationRequest FromString(string payload) => DeleteNotificationRequest.TryFromJson<ReadNotificationRequest>(payload);
    }

    public class ReadNotificationRequestEx : Serialization<ReadNotificationRequestEx>
    {
        public string Version { get; set; }
        public string[] MessageIds { get; set; }
    }

    public class NotificationActionParam
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Param { get; set; }
    }

    public class NotificationActions
    {
        public NotificationActionParam Body { get; set; }
        public NotificationActionParam[] Buttons { get; set; }
    }

    /// <summary>A notification a caller adds to the notification center (025's update notice).</summary>
    public class AddNotificationRequest : Serialization<AddNotificationRequest>
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string Category { get; set; }
        public NotificationActions Actions { get; set; }
    }

    public class AddCMSNotificationRequest : Serialization<AddCMSNotificationRequest>
    {
        [JsonProperty("data")]
        public MessageQueueRequest Data { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }

    public class GetNotifyCenterStateRequestEx : Serialization<GetNotifyCenterStateRequestEx>
    {
        public string Version { get; set; }
    }

    public class SetNotifyCenterStateRequestEx : Serialization<SetNotifyCenterStateRequestEx>
    {
        public string Version { get; set; }
        public bool Enable { get; set; }
    }
}
