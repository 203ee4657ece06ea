using Evritra.VantageService.Utilities.SerializeUtil;

namespace GenericMessagingAddin.PayloadTypes.Messaging
{
    /// <summary>A toast click as handed to the plugin or addin that the toast's arguments name.</summary>
    public class NotificationAction : Serialization<NotificationAction>
    {
        public string NotificationID { get; set; }
        public string NotificationArguments { get; set; }
        public string PluginName { get; set; }
    }
}

namespace GenericMessagingAddin.Shared.CoreTypes.Contracts.Messaging
{
    public static class ContractConstants
    {
        public static class Get
        {
            public const string ContractName = "Evritra.Messaging";
            public const string CommandNameSetMessagingPreference = "Set-MessagingPreference";
            public const string CommandNameReceiveMessageAction = "Receive-MessageAction";
        }
    }
}
