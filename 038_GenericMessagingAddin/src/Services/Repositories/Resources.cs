using System;

namespace GenericMessagingAddin.Services.Repositories.Resources
{
    public enum ResourceType
    {
        Substitution,
    }

    /// <summary>A value to put into a message's template in place of Key.</summary>
    public class ResourceItem
    {
        public ResourceItem(Guid messageId, ResourceType type, string key, string value)
        {
            MessageId = messageId;
            Type = type;
            Key = key;
            Value = value;
        }

        public Guid MessageId { get; }
        public ResourceType Type { get; }
        public string Key { get; }
        public string Value { get; }
    }
}
