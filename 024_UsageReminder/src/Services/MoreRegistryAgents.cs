using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;

namespace UsageReminder
{
    /// <summary>
    /// The state of one reminder: the container UsageReminder\&lt;name&gt; under the addin's registry root, made when
    /// missing; the policy container is read apart from it.
    /// </summary>
    public class ReminderRegistryAgent
    {
        private readonly IContainerSystem _containerSystem = new RegistrySystem();
        private readonly string _path;

        public ReminderRegistryAgent(string name)
        {
            _path = Path.Combine(Constants.AddinRegistryRoot, Constants.EvritraCompanionAppAddin, Constants.UsageReminder, name);
        }

        protected IContainer Container
        {
            get
            {
                var container = _containerSystem.LoadContainer(_path);
                if (container == null)
                {
                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_path.Substring(_path.IndexOf('\\') + 1)).Dispose();
                    container = _containerSystem.LoadContainer(_path);
                }

                return container;
            }
        }

        public string GetRegistryValue(string name) => Container?.GetValue(name)?.GetValueAsString() ?? string.Empty;

        public void SetRegistryValues(string name, string value) => Container?.SetValue(name, value);

        public IContainer GetADRegistry() => _containerSystem.LoadContainer(Constants.ADRegistryRoot);
    }

    public class AlexaRegistryAgent : ReminderRegistryAgent
    {
        public AlexaRegistryAgent() : base(Constants.AlexaRegistryKey)
        {
        }
    }

    public class DeviceRefreshRegistryAgent : ReminderRegistryAgent
    {
        public DeviceRefreshRegistryAgent() : base(Constants.DeviceRefresh)
        {
        }
    }

    /// <summary>The compendium reminder's state, with the articles already toasted (ToastedArticles\&lt;id&gt; = count).</summary>
    public class CompendiumNotificationRegistryAgent : ReminderRegistryAgent
    {
        private static readonly CompendiumNotificationRegistryAgent Instance = new CompendiumNotificationRegistryAgent();

        private CompendiumNotificationRegistryAgent() : base(Constants.CompendiumArticleNotification)
        {
        }

        public static CompendiumNotificationRegistryAgent GetInstance() => Instance;

        public void SetToastedArticle(string articleId, int count)
        {
            Container.CreateSubContainer("ToastedArticles");
            Container.GetSubContainer("ToastedArticles").SetValue(articleId, count.ToString());
        }

        public List<string> GetToastedArticles()
        {
            return Container.GetSubContainer("ToastedArticles")?.GetValues().Select(v => v.GetName()).ToList() ?? new List<string>();
        }
    }
}
