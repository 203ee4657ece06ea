/*
 * Asks other service contracts over RpcClient and turns their replies into values this addin
 * stores. It covers whether the colour manager type is 1, a two-way bucketing of super-resolution
 * values, and the current Dolby profile as an index from _dolbyMap. GetCurrentDolbyMode needs
 * Config._dispatchSetting loaded first, since it finds the V4008 feature there.
 */
using GarneVel;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json.Linq;
using SmartScenarioAddin;
using SmartScenarioAddin.Tool;

using System.Collections.Generic;
using System.Linq;

public static class FeatureLogic
{
    public static bool IsXrite()
    {
        RpcClient wmidispatcher = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
        var req = new Request()
        {
            Contract = "Vantage.SmartEngineColorManager",
            Command = "GetColorManagerType"
        };

        // Exceptions from the RPC call or the parse are not caught here and reach the caller.
        var resultxml = wmidispatcher.MakeRequest(req.ToJson());
        JObject result = JObject.Parse(resultxml);
        // True only when errorcode is present and equals "0" and payload equals "1".
        if (result.ContainsKey("errorcode") && result["errorcode"].ToString().Equals("0") && result["payload"].ToString() == "1")
        {
            Logger.Info("IsXrite: True");
            return true;
        }
        else
        {
            Logger.Info("IsXrite: False");
            return false;
        }

    }

    /// <summary>
    /// Collapses raw values into two buckets: "0", "1", "3" and "4" become "2", and anything else,
    /// "2" or null included, becomes "1". EventDispatcher compares buckets, so "0" to "3" is
    /// ignored while "2" to "0" is saved.
    /// </summary>
    public static string SRMapping(string registryVaule)
    {
        if (registryVaule == "0" || registryVaule == "1" || registryVaule == "3" || registryVaule == "4")
        {
            return "2";
        }
        else
        {
            return "1";
        }
    }

    /// <summary>
    /// Maps profile names from the reply to codes returned as strings. Lookup is case-sensitive,
    /// and "Off" also stands for a disabled profile.
    /// </summary>
    public static Dictionary<string, int> _dolbyMap = new Dictionary<string, int>()
    {
        {"Movie", 0 },
        {"Music", 1 },
        {"Games", 2 },
        {"Voip", 3 },
        {"Personalize", 4 },
        {"Dynamic", 5 },
        {"Off", 6 }
    };
    public static string GetCurrentDolbyMode(out bool enabled)
    {
        enabled = false;
        RpcClient wmidispatcher = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
        // Both the feature and its child must be named V4008; if either is missing, the method
        // falls through to an empty string.
        var Addin_V4008 = Config._dispatchSetting.Features.FirstOrDefault(p => p.Name == "V4008");
        var Child_V4008 = Addin_V4008?.ChildFeatureList.FirstOrDefault(p => p.Name == "V4008");
        if (Child_V4008 != null && Child_V4008 is ChildFeatureConfigs dolbyChildFeature)
        {
            var req = new Request()
            {
                Contract = dolbyChildFeature.Contract,
                Command = dolbyChildFeature.GetCommand.Name,
                Payload = string.Empty,
            };
            try
            {
                Logger.Trace($"[DispathAddin] MakeRequest:{req.ToJson()}");
                var resultxml = wmidispatcher.MakeRequest(req.ToJson());
                // The reply's payload field is itself JSON text, so it is parsed a second time to
                // reach settingList.
                JObject result = JObject.Parse(JObject.Parse(resultxml)["payload"].ToString());

                string enabledValue = result.SelectToken("settingList[0].setting[?(@.key=='IsAudioProfileEnabled')].value")?.ToString();
                // NoCapability ends the call with enabled false and an empty string, not the Off
                // code.
                if (enabledValue == "NoCapability")
                {
                    enabled = false;
                    return string.Empty;
                }
                // The comparison ignores case, so "True" and "TRUE" both count as enabled.
                enabled = enabledValue.ToLower() == "true";
                string dolbyModeValue = string.Empty;
                if (enabled)//IsAudioProfileEnabled is true
                {
                    dolbyModeValue = result.SelectToken("settingList[0].setting[?(@.key=='CurrentAudioProfile')].value")?.ToString();
                }
                else
                {
                    dolbyModeValue = "Off";
                }

                // Example: CurrentAudioProfile "Games" returns "2"; a disabled profile returns "6"
                // through Off; an unknown name is logged and returns empty.
                if (_dolbyMap.TryGetValue(dolbyModeValue, out int resultValue))
                {
                    return resultValue.ToString();
                }
                else
                {
                    Logger.Warn("Get Dolby Mode: Unrecognized mode " + dolbyModeValue);
                    return string.Empty;
                }
            }
            catch (System.Exception ex)
            {
                // The exception is logged and swallowed, so the caller gets an empty string, and
                // enabled keeps any value set before the failure.
                Logger.Error("Get Dolby Mode failure \r\n" + ex.ToString());
            }
        }
        return string.Empty;
    }
}
