using System;
using System.Linq;
using GenericMessagingAddin.Shared;

namespace GenericMessagingAddin.Services.Scheduling
{
    /// <summary>The messages that a Queue-Message shows at once, as a Trigger-Message (setting TriggerMessageIds, comma separated).</summary>
    public class TiggerMessageSettings
    {
        public static TiggerMessageSettings Instance { get; } = new TiggerMessageSettings();

        public bool IsAllowed(Guid messageId)
        {
            return (AddinData.GetSetting("TriggerMessageIds") ?? string.Empty).Split(',')
                .Any(id => Guid.TryParse(id.Trim(), out var allowed) && allowed == messageId);
        }
    }
}
