/*
 * Carries one telemetry event: a name, an arbitrary data payload and a user SID, all settable
 * after construction.
 */
namespace MultimediaAddin.MetricsHelper
{

    /// <summary>
    /// Object for metrics.
    /// Add string object with EData object, as telemetry event.
    /// </summary>
    public sealed class UserEventObject
    {
        /// <summary>
        /// This form leaves EventName empty, and EventLogger.Log drops events whose name is empty
        /// or whitespace, so EventName must be set before logging.
        /// </summary>
        public UserEventObject()
        {
            EventName = "";
            EData = null;
            UserSid = "";
        }
        public UserEventObject(string eventName, object eData)
        {
            EventName = eventName;
            EData = eData;
            UserSid = "";
        }
        public UserEventObject(string eventName, object eData, string userSid)
        {
            EventName = eventName;
            EData = eData;
            UserSid = userSid;
        }
        public string EventName { get; set; }
        public object EData { get; set; }
        public string UserSid { get; set; }
    }
}
