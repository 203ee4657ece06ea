using Evritra.VantageService.Utilities.SerializeUtil;

namespace AlraNix.Model
{
    /// <summary>
    /// Payload of the AlraNix_MessagingNotification event: the arguments of the toast the user clicked.
    /// </summary>
    public class MessagingNotification : Serialization<MessagingNotification>
    {
        public string NotificationArguments { get; set; }
    }
}
