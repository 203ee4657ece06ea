using System.IO;
using Newtonsoft.Json;

namespace GenericMessagingAddin.Shared
{
    /// <summary>
    /// The messaging configuration (config.json in the addin's data folder, else the one shipped beside the dll):
    /// the message categories with their throttling, the revoked message ids and the queue settings.
    /// </summary>
    public class AddinConfiguration
    {
        public CategoryItem[] CategoryList { get; set; }
        public Item[] RevokedItemList { get; set; }
        public ConfigurationSettings Configuration { get; set; } = new ConfigurationSettings();

        public static AddinConfiguration Load(string file)
        {
            return File.Exists(file) ? JsonConvert.DeserializeObject<AddinConfiguration>(File.ReadAllText(file)) : null;
        }
    }

    public class ConfigurationSettings
    {
        public string QueuePaddingTimespan { get; set; }
        public string ScheduleMessagePaddingTimeSpan { get; set; }
    }

    /// <summary>Category throttling: at most PerSession messages within SessionDuration, SessionSpacing apart (d:h:mm:ss).</summary>
    public class CategoryItem
    {
        public string CategoryId { get; set; }
        public string SessionDuration { get; set; }
        public string SessionSpacing { get; set; }
        public string PerSession { get; set; }
    }

    public class Item
    {
        public string ItemId { get; set; }
    }

    public enum Preference
    {
        NotSet,
        Enabled,
        Disabled,
    }
}
