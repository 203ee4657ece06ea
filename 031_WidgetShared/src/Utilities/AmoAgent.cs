/*
 * Decides from remote hypothesis values whether this process may run in AMO mode, and ends the
 * process when it may not. AmoAgent is a lazily created singleton whose checks each go through
 * HypothesisHelper. HypothesisHelper sends a calc request to the Utilities.DeviceFilter contract
 * over RPC and reads the "result" field from the JSON reply. Callers set the launch flags before
 * calling StartupVerification.
 */
using Evritra.VantageService.Utilities;
using System;
using System.Diagnostics;
using Evritra.VantageService.Utilities.Contract;
using GarneVel;

namespace WidgetShared.Utilities
{
    public class AmoAgent
    {
        /// <summary>
        /// Lazy&lt;T&gt; is thread-safe by default, so concurrent first calls to GetInstance share
        /// one instance.
        /// </summary>
        private static readonly Lazy<AmoAgent> Instance = new Lazy<AmoAgent>(() => new AmoAgent());

        public static AmoAgent GetInstance()
        {
            return Instance.Value;
        }

        private bool _IsAmo = false;
        public bool IsAmo
        {
            get
            {
                // The getter re-queries the hypothesis on every read, so each access costs an RPC
                // round trip and may return a different value. The backing field only holds the
                // last result.
                _IsAmo = GetAmoFlag();
                return _IsAmo;
            }
            private set { _IsAmo = value; }
        }

        public bool IsStartWithAmoParam { get; set; } = false;

        /// <summary>
        /// Read by StartupVerification, so it must be set before that call to have any effect.
        /// </summary>
        public bool IsLaunchedByAmoHotKey { get; set; } = false;

        private AmoAgent() { }

        public bool IsAmoHotKeyDisabled()
        {
            // A missing group (null) is treated as "false". Any value that bool.TryParse rejects
            // also gives false, so only a parsable true counts.
            return (bool.TryParse(HypothesisHelper.GetHypothesisGroup("ITDM_DisableAmoHotKey") ?? "false", out bool isTestGroup) && isTestGroup);
        }

        private bool GetAmoFlag()
        {
            return (bool.TryParse(HypothesisHelper.GetHypothesisGroup("AdaptiveModes") ?? "false", out bool isTestGroup) && isTestGroup);
        }

        public bool IsAmoAddinInstalled()
        {
            // The payload asks the filter service whether the installed version of the add-in is
            // greater than 0.0.0.0. A null or non-boolean reply counts as not installed.
            return (bool.TryParse(HypothesisHelper.GetHypothesisResult("{\">\":[{\"InstalledAppVersion\":\"EvritraAdaptiveModesAddin\"}, \"0.0.0.0\"]}"), out bool isInstalled) && isInstalled);
        }

        /// <summary>
        /// Checks run in order: the AMO hypothesis, then add-in presence, then the hot-key policy.
        /// The first check that fails logs a message and kills the current process. The hot-key
        /// check ends the process only when the hot key is disabled and the launch came from it.
        /// </summary>
        public void StartupVerification()
        {
            if (!IsAmo)
            {
                LogUtil.Logger.Info("AdaptiveModes hypothesis is false, exit directly.");
                Process.GetCurrentProcess().Kill();
                return;
            }

            if (!IsAmoAddinInstalled())
            {
                LogUtil.Logger.Info("EvritraAdaptiveModesAddin is not installed, exit directly.");
                Process.GetCurrentProcess().Kill();
                return;
            }

            if (IsAmoHotKeyDisabled() && IsLaunchedByAmoHotKey)
            {
                LogUtil.Logger.Info("Amo hot key is not enabled in hypothesis, exit directly");
                Process.GetCurrentProcess().Kill();
                return;
            }
        }
    }

    public static class HypothesisHelper
    {
        /// <summary>
        /// Returns the named group's value from the "result" object as a string. Returns null when
        /// the reply has no "result", the group is absent, or any step throws.
        /// </summary>
        public static string GetHypothesisGroup(string group)
        {
            try
            {
                var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                var request = new Request()
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = "{'var':'HypothesisGroups'}",
                };

                var result = Response.FromJson(rpcClient.MakeRequest(request.ToJson()));
                var HypothesisGroupsGroup = Newtonsoft.Json.Linq.JObject.Parse(result.Payload);
                if (HypothesisGroupsGroup.ContainsKey("result"))
                {
                    var group2Test = HypothesisGroupsGroup["result"];
                    return group2Test?[group]?.ToString();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while GetHypothesisGroup. group: " + group + ", ErrMsg: " + ex.Message);
            }

            return null;
        }

        public static string GetHypothesisResult(string payload)
        {
            try
            {
                var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                var request = new Request()
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = payload,
                };

                var result = Response.FromJson(rpcClient.MakeRequest(request.ToJson()));
                var HypothesisGroupsGroup = Newtonsoft.Json.Linq.JObject.Parse(result.Payload);
                if (HypothesisGroupsGroup.ContainsKey("result"))
                {
                    var resultValue = HypothesisGroupsGroup["result"];
                    // Unlike GetHypothesisGroup, this returns the whole "result" token as text.
                    // For example, a boolean true becomes "True", which bool.TryParse accepts.
                    return resultValue != null ? resultValue.ToString() : null;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while GetHypothesisValue. ErrMsg: " + ex.Message);
            }

            return null;
        }
    }
}
