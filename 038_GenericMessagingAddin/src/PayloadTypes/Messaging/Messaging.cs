using Evritra.VantageService.Utilities.SerializeUtil;
using GenericMessagingAddin.Model;

namespace GenericMessagingAddin.PayloadTypes.Messaging
{
    public enum Result
    {
        Success,
        Fail,
    }

    /// <summary>The reply of the message commands (callers read result and toastDialogId).</summary>
    public class MessageRequestResult : Serialization<MessageRequestResult>
    {
        public Result Result { get; set; }
        public string Description { get; set; }
        public string ToastDialogId { get; set; }
    }

    /// <summary>A value for a placeholder of the message's template, such as %_WIFI_NAME_%.</summary>
    public class Substitution
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class TriggerMessageQueueRequest : Serialization<TriggerMessageQueueRequest>
    {
        public string Id { get; set; }
        public string AssociatedApp { get; set; }
        public string RequestingComponent { get; set; }
        public string FileLocation { get; set; }
        public Substitution[] Resources { get; set; }
        public bool CanPopupAtSameTime { get; set; }
    }

    public class DismissMessageRequest : Serialization<DismissMessageRequest>
    {
        public string ToastDialogId { get; set; }
    }

    public class OobeQuietPeriodToastLimitState : Serialization<OobeQuietPeriodToastLimitState>
    {
        public string AppId { get; set; }
        public bool Enabled { get; set; }
        public bool IsSupported { get; set; }
    }
}

namespace GenericMessagingAddin.PayloadTypes.Messaging.QueueMessageCommand
{
    /// <summary>A message asked for by id (from the local resources or the CMS), with the values for its placeholders.</summary>
    public class MessageQueueRequest : Serialization<MessageQueueRequest>
    {
        public string Id { get; set; }
        public string AssociatedApp { get; set; }
        public string RequestingComponent { get; set; }
        public string FileLocation { get; set; }
        public Substitution[] Resources { get; set; }
    }
}

namespace GenericMessagingAddin.PayloadTypes.Messaging.PopupMessageCommand
{
    /// <summary>A whole message pushed by a local process, shown at once.</summary>
    public class PopupMessageRequest : Message
    {
        public bool NeedAddVMC { get; set; }
        public string EvaluteActionType { get; set; }
    }
}

namespace GenericMessagingAddin.PayloadTypes.Messaging.ForwardMessageInvocationCommand
{
    /// <summary>A toast activation: the arguments of the toast or button clicked.</summary>
    public class NotificationInvokedDetailsRequest : Serialization<NotificationInvokedDetailsRequest>
    {
        public string Arguments { get; set; }
        public string UserInput { get; set; }
    }
}
