using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Contract.Messaging
{
    /// <summary>
    /// The payload of SystemManagement.Messaging / Queue-Message: the id of the message to show and the app (package
    /// family name) it is about.
    /// </summary>
    public class MessageQueueRequest : Serialization<MessageQueueRequest>
    {
        public string Id { get; set; }

        public string AssociatedApp { get; set; }
    }
}
