/*
 * Carries a notification id, its payload text and the toast result, all as strings.
 */
namespace ValdeRel.Models
{
    /// <summary>
    /// ToastMessage 使用对象
    /// </summary>
    public class ToastMessageEventData
    {
        public string NotificationId { set; get; }
        public string Payload { set; get; }
        public string ToastResult { set; get; }

    }
}
