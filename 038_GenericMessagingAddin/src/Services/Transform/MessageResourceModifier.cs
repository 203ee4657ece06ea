using System.Collections.Generic;
using System.Text.RegularExpressions;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.Services.Repositories.Resources;
using GenericMessagingAddin.Shared.CoreTypes.Contracts.SystemInformation.MachineInformation;

namespace GenericMessagingAddin.Services.Transform
{
    /// <summary>
    /// Fills a message's placeholders (%_KEY_%): first the caller's substitutions, then the machine's facts by name
    /// (%_LOCALE_%, %_MTM_%...), as given (callers escape what the toast XML needs). False when a placeholder is left.
    /// </summary>
    public static class MessageResourceModifier
    {
        public static bool ResolveResource(IEnumerable<ResourceItem> resources, Message message, MachineInformation machineInformation)
        {
            var values = new Dictionary<string, string>();
            foreach (var property in typeof(MachineInformation).GetProperties())
            {
                values["%_" + property.Name.ToUpperInvariant() + "_%"] = machineInformation == null ? null : property.GetValue(machineInformation) as string;
            }

            foreach (var resource in resources)
            {
                if (resource.Type == ResourceType.Substitution && resource.MessageId == message.Id)
                {
                    values[resource.Key] = resource.Value;
                }
            }

            foreach (var pair in values)
            {
                if (pair.Value != null)
                {
                    message.TemplateData = message.TemplateData?.Replace(pair.Key, pair.Value);
                    message.Title = message.Title?.Replace(pair.Key, pair.Value);
                }
            }

            return message.TemplateData == null || !Regex.IsMatch(message.TemplateData, "%_[A-Za-z0-9_]+_%");
        }
    }
}
