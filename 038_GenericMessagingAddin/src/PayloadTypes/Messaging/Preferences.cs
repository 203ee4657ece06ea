using Evritra.VantageService.Utilities.SerializeUtil;

namespace GenericMessagingAddin.PayloadTypes.Messaging.GetMessagingPreferenceCommand
{
    public class MessagingPreferenceGetRequest : Serialization<MessagingPreferenceGetRequest>
    {
        public string AppId { get; set; }
    }

    /// <summary>An app's message categories, each with whether it shows and whether a policy decides it.</summary>
    public class MessagingPreferenceResponse : Serialization<MessagingPreferenceResponse>
    {
        public string AppId { get; set; }
        public CategoryPreference[] Preferences { get; set; }
    }

    public class CategoryPreference
    {
        public string Category { get; set; }
        public bool Enabled { get; set; }
        public bool LockedByPolicy { get; set; }
    }
}

namespace GenericMessagingAddin.PayloadTypes.Messaging.SetMessagingPreferenceCommand
{
    using GenericMessagingAddin.PayloadTypes.Messaging.GetMessagingPreferenceCommand;

    public class MessagingPreferenceSetRequest : Serialization<MessagingPreferenceSetRequest>
    {
        public string AppId { get; set; }
        public CategoryPreference[] Preferences { get; set; }
    }
}
