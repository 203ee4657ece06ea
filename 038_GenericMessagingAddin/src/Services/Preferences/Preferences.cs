using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using GenericMessagingAddin.PayloadTypes.Messaging.GetMessagingPreferenceCommand;
using GenericMessagingAddin.PayloadTypes.Messaging.SetMessagingPreferenceCommand;
using GenericMessagingAddin.Services.Repositories.Config;
using GenericMessagingAddin.Services.Repositories.Preference;
using GenericMessagingAddin.Shared;
using Microsoft.Win32;

namespace GenericMessagingAddin.Services.Preferences
{
    public class CategoryPolicy
    {
        public string CategoryId { get; set; }
        public Preference Value { get; set; }
    }

    public interface IPolicyAgent
    {
        Task<IEnumerable<CategoryPolicy>> GetAppCategoryPoliciesAsync(string appId);
    }

    /// <summary>
    /// Group policy on message categories: HKLM\SOFTWARE\Policies\Evritra\Messaging[\appId], one DWORD per category
    /// (0 disabled, 1 enabled); the app's own key comes before the general one.
    /// </summary>
    public class PolicyAgent : IPolicyAgent
    {
        private const string PolicyKey = @"SOFTWARE\Policies\Evritra\Messaging";
        private readonly IConfigAgent _configAgent;

        public PolicyAgent(IConfigAgent configAgent)
        {
            _configAgent = configAgent;
        }

        public Task<IEnumerable<CategoryPolicy>> GetAppCategoryPoliciesAsync(string appId)
        {
            var policies = new List<CategoryPolicy>();
            foreach (var path in new[] { string.IsNullOrEmpty(appId) ? null : PolicyKey + "\\" + appId, PolicyKey }.Where(p => p != null))
            {
                using (var key = Registry.LocalMachine.OpenSubKey(path))
                {
                    foreach (var name in key?.GetValueNames() ?? new string[0])
                    {
                        if (policies.All(p => !string.Equals(p.CategoryId, name, StringComparison.OrdinalIgnoreCase)) && key.GetValue(name) is int value)
                        {
                            policies.Add(new CategoryPolicy { CategoryId = name, Value = value == 0 ? Preference.Disabled : Preference.Enabled });
                        }
                    }
                }
            }

            return Task.FromResult<IEnumerable<CategoryPolicy>>(policies);
        }
    }

    public class UserPreferenceAgent
    {
        private readonly IMessagePreferenceAgent _preferenceAgent;

        public UserPreferenceAgent(IMessagePreferenceAgent preferenceAgent)
        {
            _preferenceAgent = preferenceAgent;
        }

        public bool IsEnabled(string appId, string category)
        {
            var item = _preferenceAgent.GetPreferencesByApp(appId).FirstOrDefault(x => string.Equals(x.Type, category, StringComparison.OrdinalIgnoreCase));
            return item == null || item.IsEnabled != 0;
        }

        public void Set(string appId, string category, bool enabled)
        {
            _preferenceAgent.SetPreference(new PreferenceItem(appId, category, enabled ? 1 : 0));
        }
    }

    /// <summary>
    /// The messaging preferences of an app: each configured category, enabled unless the user turned it off, a
    /// policy deciding where one is set.
    /// </summary>
    public class PreferencesManager
    {
        private readonly IPolicyAgent _policyAgent;
        private readonly UserPreferenceAgent _userPreferenceAgent;
        private readonly IConfigAgent _configAgent;

        public PreferencesManager(IPolicyAgent policyAgent, UserPreferenceAgent userPreferenceAgent, IMachineInformationAgent machineInformationAgent, IConfigAgent configAgent, IMessagePreferenceAgent messagePreferenceAgent)
        {
            _policyAgent = policyAgent;
            _userPreferenceAgent = userPreferenceAgent;
            _configAgent = configAgent;
        }

        public async Task<MessagingPreferenceResponse> GetMessagingPreferenceAsync(MessagingPreferenceGetRequest request)
        {
            var config = await _configAgent.GetConfigurationAsync();
            var policies = (await _policyAgent.GetAppCategoryPoliciesAsync(request.AppId)).ToList();
            var preferences = (config?.CategoryList ?? new CategoryItem[0]).Select(category =>
            {
                var policy = policies.FirstOrDefault(p => string.Equals(p.CategoryId, category.CategoryId, StringComparison.OrdinalIgnoreCase));
                return new CategoryPreference
                {
                    Category = category.CategoryId,
                    LockedByPolicy = policy != null,
                    Enabled = policy != null ? policy.Value != Preference.Disabled : _userPreferenceAgent.IsEnabled(request.AppId, category.CategoryId),
                };
            });
            return new MessagingPreferenceResponse { AppId = request.AppId, Preferences = preferences.ToArray() };
        }

        public async Task<MessagingPreferenceResponse> SetPreferenceAsync(MessagingPreferenceSetRequest request)
        {
            foreach (var preference in request.Preferences ?? new CategoryPreference[0])
            {
                _userPreferenceAgent.Set(request.AppId, preference.Category, preference.Enabled);
            }

            LogUtil.Logger.Info($"Messaging preferences of {request.AppId} set.");
            return await GetMessagingPreferenceAsync(new MessagingPreferenceGetRequest { AppId = request.AppId });
        }
    }

    /// <summary>The messaging plugin (the companion app's own messaging part) is not on this machine unless its key is.</summary>
    public static class MessagingPluginDetector
    {
        public static bool IsMessagingPluginInstalled()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\ImController\Plugins\MessagingPlugin"))
            {
                return key != null;
            }
        }
    }
}
