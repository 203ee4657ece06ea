using System;
using System.Collections.Generic;
using System.Linq;
using GenericMessagingAddin.Shared;

namespace GenericMessagingAddin.Services.Repositories.Preference
{
    /// <summary>Whether the user lets an app's messages of one category (Type) show: IsEnabled 1 or 0.</summary>
    public class PreferenceItem
    {
        public PreferenceItem(string appId, string type, int isEnabled)
        {
            AppId = appId;
            Type = type;
            IsEnabled = isEnabled;
        }

        public string AppId { get; }
        public string Type { get; }
        public int IsEnabled { get; }
    }

    public interface IMessagePreferenceAgent
    {
        IEnumerable<PreferenceItem> GetPreferencesByApp(string appId);
        void SetPreference(PreferenceItem item);
    }

    /// <summary>The user's messaging preferences (preferences.json).</summary>
    public class MessagePreferenceRepository : IMessagePreferenceAgent
    {
        private static readonly JsonFileStore<PreferenceItem> Store = new JsonFileStore<PreferenceItem>("preferences.json");

        public IEnumerable<PreferenceItem> GetPreferencesByApp(string appId)
        {
            return Store.Read().Where(x => string.Equals(x.AppId, appId, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public void SetPreference(PreferenceItem item)
        {
            Store.Update(list =>
            {
                list.RemoveAll(x => string.Equals(x.AppId, item.AppId, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Type, item.Type, StringComparison.OrdinalIgnoreCase));
                list.Add(item);
                return list.Count;
            });
        }
    }
}
