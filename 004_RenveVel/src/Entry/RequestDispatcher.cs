using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenveVel.Model;
using RenveVel.PayloadTypes;
using RenveVel.Utilities;

namespace RenveVel.Entry
{
    /// <summary>
    /// Contract SystemManagement.WiFiSecurity (SmartDisplayAddin's call). Get-State and Set-State carry the state as a
    /// SettingList of key/value pairs ({"SettingList":[{"key":"UserPreference","value":"true"},..]}; Get-State's AppPfn
    /// names the asking app); Get-WiFiAssessment lists the networks around; GetNetworkHistoryListAsync (no caller names
    /// it) lists past connections for a NetworkHistoryFilter.
    /// </summary>
    public static class RequestDispatcher
    {
        public const string Contract = "SystemManagement.WiFiSecurity";

        private static readonly Dictionary<string, Func<string, Response>> Commands = new Dictionary<string, Func<string, Response>>
        {
            ["Get-State"] = payload => Reply(ToSettingList(WiFiSecurityAgent.Instance.GetWiFiSecurityStateAsync(Setting(payload, "AppPfn") ?? string.Empty).Result)),
            ["Set-State"] = payload => Reply(ToSettingList(WiFiSecurityAgent.Instance.SetWiFiSecurityStateAsync(new WiFiSecurityState
            {
                UserPreference = Flag(Setting(payload, ContractConstants.Get.KeyUserPreference)),
                SmartSwitch = Flag(Setting(payload, ContractConstants.Get.KeySmartSwitch)),
            }).Result)),
            ["Get-WiFiAssessment"] = payload => Reply(JsonConvert.SerializeObject(WiFiSecurityAgent.Instance.GetNetworkAssessmentListAsync().Result)),
            ["GetNetworkHistoryListAsync"] = payload => Reply(JsonConvert.SerializeObject(WiFiSecurityAgent.Instance.GetNetworkHistoryListAsync(
                string.IsNullOrWhiteSpace(payload) ? new NetworkHistoryFilter() : JsonConvert.DeserializeObject<NetworkHistoryFilter>(payload)).Result)),
        };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            if (req.Contract != Contract || !Commands.TryGetValue(req.Command ?? string.Empty, out var command))
            {
                return new Response { ErrorCode = 404, ErrorDesc = $"{req.Contract}-{req.Command} is not supported", Type = ResponseType.Final };
            }

            try
            {
                return command(req.Payload);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"{req.Command} failed: {e}");
                return new Response { ErrorCode = e.HResult, ErrorDesc = e.GetBaseException().Message, Type = ResponseType.Final };
            }
        }

        private static Response Reply(string payload) => new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = payload, Type = ResponseType.Final };

        private static string Setting(string payload, string key)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                return null;
            }

            var settings = JObject.Parse(payload)["SettingList"] as JArray ?? new JArray();
            return settings.FirstOrDefault(s => (string)s["key"] == key)?["value"]?.ToString();
        }

        private static bool? Flag(string value) => bool.TryParse(value, out var flag) ? flag : (bool?)null;

        /// <summary>
        /// The parts of the state that are set, each as a key/value pair: flags as true/false, permissions as their names.
        /// </summary>
        private static string ToSettingList(WiFiSecurityState state)
        {
            var keys = ContractConstants.Get;
            var pairs = new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>(keys.KeyUserPreference, state.UserPreference),
                new KeyValuePair<string, object>(keys.KeyHasEverUsed, state.HasEverUsed),
                new KeyValuePair<string, object>(keys.KeySystemPolicy, state.SystemPolicy),
                new KeyValuePair<string, object>(keys.KeyIsSupported, state.IsSupported),
                new KeyValuePair<string, object>(keys.KeyIsEnabled, state.IsEnabled),
                new KeyValuePair<string, object>(keys.KeyRequireLocationPermission, state.RequireLocationPermission),
                new KeyValuePair<string, object>(keys.KeySmartSwitch, state.SmartSwitch),
                new KeyValuePair<string, object>(keys.KeyLocationPermission, state.LocationPermission == null ? null : string.Join(",",
                    state.LocationPermission.Item1, state.LocationPermission.Item2, state.LocationPermission.Item3, state.LocationPermission.Item4, state.LocationPermission.Item5)),
                new KeyValuePair<string, object>(keys.KeyLocationPermissionPerApp, state.LocationPermissionPerApp == null ? null : string.Join(",",
                    state.LocationPermissionPerApp.Item1, state.LocationPermissionPerApp.Item2, state.LocationPermissionPerApp.Item3)),
            };
            var list = new JArray(pairs.Where(p => p.Value != null).Select(p => new JObject
            {
                ["key"] = p.Key,
                ["value"] = p.Value is bool flag ? (flag ? "true" : "false") : p.Value.ToString(),
            }));
            return new JObject { ["SettingList"] = list }.ToString(Formatting.None);
        }
    }
}
