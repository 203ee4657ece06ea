/*
 * Collects projector, Dolby, CleanSound, microphone, keyboard backlight and Fn lock settings from
 * an RPC service and records them as flattened metric key/value pairs in the shared
 * _settingsDictionary, or through AddItemForVanNBaiying for the backlight keys. Each static method
 * builds a Request from a contract and command, sends its JSON through _rpcClient.MakeRequest,
 * logs the exchange, and stops early when IsServiceRPCNotAavailable matches the returned error
 * code. Otherwise it deserializes the payload with Json.NET and maps selected keys to metric names
 * and display strings. The Dolby and CleanSound methods first ask for a capability and make a
 * second state request only when it is reported as supported. Every method catches and logs its
 * own exceptions, so nothing is thrown to the caller.
 */
using Evritra.VantageService.Utilities;
using System;
using System.Linq;
using Evritra.Modern.Contracts.PicoProjectorPluginContracts;
using Evritra.Modern.Plugins.Core.PicoProjectorPlugin;
using Evritra.Multimedia.PayloadTypes;
using Evritra.Multimedia.PayloadTypes.Dolby;
using Evritra.Multimedia.PayloadTypes.Microphone;
using Newtonsoft.Json;
using Evritra.Modern.Contracts.Keyboard;
using Setting = Evritra.Multimedia.PayloadTypes.Setting;
using SettingList = Evritra.Multimedia.PayloadTypes.SettingList;

namespace DeviceSettingsHeartbeatAddin
{
    public partial class HeartBeatMetrics
    {
        /// <summary>
        /// The Dolby, CleanSound and microphone mappings below record these strings as toggle
        /// values, so changing them changes what all of those metrics report.
        /// </summary>
        const string ON_VALUE_STR = "On";
        const string OFF_VALUE_STR = "Off";

        static void X1PresenterModule()
        {
            // Makes one request for all pico projector settings and maps five known keys to
            // X1PresenterModule metrics. Keys that are not recognized are skipped, and no metric
            // is added when the response or payload is null.
            try
            {
                Request request = new Request()
                {
                    Contract = ContractConstants.Get.ContractName,
                    Command = ContractConstants.Get.CommandNameGetPicoProjectorAllSettings,
                    Payload = ""
                };

                // The request and raw response are logged in full before any check, so a null
                // response is still logged, with the null concatenated as an empty string.
                string strResponsefromDU = _rpcClient.MakeRequest(request.ToJson());
                LogUtil.Logger.Info("Response for [" + request.Contract + "]: [" + request.Command + "]" + Environment.NewLine + "request:" + Environment.NewLine + request.Payload + "response:" + Environment.NewLine + strResponsefromDU + Environment.NewLine);

                if (strResponsefromDU != null)
                {
                    // The error code is checked before the payload is read. When
                    // IsServiceRPCNotAavailable matches it, UpdateCancelLabel gets the code and
                    // this method's name, and the method returns without adding any projector key.
                    int errorCode = Response.FromJson(strResponsefromDU).ErrorCode;
                    if (HeartBeatMetrics.IsServiceRPCNotAavailable(errorCode))
                    {
                        HeartBeatMetrics.UpdateCancelLabel(errorCode, "X1PresenterModule");
                        return;
                    }

                    string strPayloadIn = Response.FromJson(strResponsefromDU).Payload;
                    if (strPayloadIn != null)
                    {
                        // The payload is nested: Items is a collection of groups, and each group
                        // holds its own Item collection of key/value pairs. The two loops flatten
                        // both levels, so a key that appears in several groups is added once per
                        // occurrence.
                        PicoPJStatusDictionary psd = JsonConvert.DeserializeObject<PicoPJStatusDictionary>(strPayloadIn);
                        if (psd != null && psd.Items != null)
                        {
                            if (psd.Items != null && psd.Items.Count > 0)
                            {
                                foreach (var item in psd.Items)
                                {
                                    if (item.Item != null && item.Item.Count > 0)
                                    {
                                        foreach (var it in item.Item)
                                        {
                                            // Keys are matched with ==, which is exact and
                                            // case-sensitive, and the else-if chain means each
                                            // pair feeds at most one metric.
                                            string lKey = it.Key, lValue = it.Value;

                                            // Prevent tablet from sleeping when manually switch projector to "On" state 
                                            if (lKey == "PicoPJ-PreventSleepWhenOn-Value")
                                            {
                                                // The checkbox metrics record "Check" only when
                                                // EqualCultureIgnoreCase matches the value to
                                                // "True". Any other value, including "False" or an
                                                // empty string, records "Uncheck", so a present key
                                                // always adds an entry.
                                                _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.X1PresenterModule.PreventTabletSleepWhenProjectingCheckBox", EqualCultureIgnoreCase(lValue, "True") ? "Check" : "Uncheck");
                                            }
                                            // Open "Projector Control" window when projector switches to "on" state 
                                            else if (lKey == "PicoPJ-PopupWndOpenOption-Value")
                                            {
                                                _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.X1PresenterModule.PopupControlOpenWhenProjectorOnCheckBox", EqualCultureIgnoreCase(lValue, "True") ? "Check" : "Uncheck");
                                            }
                                            // Projector Control will close if projector has been idle for more than 30 seconds
                                            else if (lKey == "PicoPJ-PopupWndCloseOption-Value")
                                            {
                                                _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.X1PresenterModule.PopupControlCloseIfIdle30SecsCheckBox", EqualCultureIgnoreCase(lValue, "True") ? "Check" : "Uncheck");
                                            }
                                            // Dim display after the projector has been on for the set time
                                            else if (lKey == "PicoPJ-DisplayDimMins-Value")
                                            {
                                                int lValueInt;
                                                // The dim time has to parse as an integer. A value
                                                // such as "abc" fails TryParse, and then no
                                                // DimTabletDisplay entry is added at all, not even a
                                                // default.
                                                if (Int32.TryParse(lValue, out lValueInt))
                                                {
                                                    string strDimDisplayMins = string.Empty;
                                                    // Known values in seconds map to UI labels. For
                                                    // example, "60" parses to 60 and is recorded as
                                                    // "1min", "600" becomes "10mins", and the value
                                                    // 999999 is recorded as "Never".
                                                    switch (lValueInt)
                                                    {
                                                        case 10:
                                                            strDimDisplayMins = "10secs"; break;
                                                        case 30:
                                                            strDimDisplayMins = "30secs"; break;
                                                        case 60:
                                                            strDimDisplayMins = "1min"; break;
                                                        case 120:
                                                            strDimDisplayMins = "2mins"; break;
                                                        case 300:
                                                            strDimDisplayMins = "5mins"; break;
                                                        case 600:
                                                            strDimDisplayMins = "10mins"; break;
                                                        case 999999:
                                                            strDimDisplayMins = "Never"; break;
                                                        default:
                                                            // Any other number keeps its seconds count with a
                                                            // "secs" suffix. For example, "45" becomes "45secs"
                                                            // and "90" becomes "90secs", not "1min30". A
                                                            // negative "-5" becomes "-5secs".
                                                            strDimDisplayMins = lValueInt.ToString() + "secs"; break;
                                                    }
                                                    _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.X1PresenterModule.DimTabletDisplayAfterProjectorOnForComboBox", strDimDisplayMins);
                                                }
                                            }
                                            // Project Tablet Content When HDMI In But No Input Signal
                                            else if (lKey == "PicoPJ-HDMIOutOption-Value")
                                            {
                                                _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.X1PresenterModule.ProjectTabletContentWhenHDMIInButNoInputSignalCheckBox", EqualCultureIgnoreCase(lValue, "True") ? "Check" : "Uncheck");
                                            }
                                        }
                                    }
                                }
                            }

                            // This success line is logged whenever the deserialized object and its
                            // Items are non-null. That includes an empty Items list that added
                            // nothing.
                            LogUtil.Logger.Info("PicoPJStatus: Deserialize success");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged at Info level and swallowed, for example a malformed
                // payload that DeserializeObject rejects. Any keys added before the throw stay in
                // the dictionary.
                LogUtil.Logger.Info("X1PresenterModule Exception: " + e.Message);
            }
        }

        /**
         Function below is for sending Metrics about DolbySettings
        */
        static void DolbySettings()
        {
            // Works in two phases. A Get-Capability call decides whether the platform reports a
            // Dolby audio profile, and only then does a Get-AudioProfileState call read the
            // detailed Dolby settings. Both calls send the same serialized request body.
            try
            {
                // Check if the current platform supports Dolby
                Evritra.Multimedia.PayloadTypes.Setting setting1 = new Evritra.Multimedia.PayloadTypes.Setting()
                {
                    Key = "APIFirst",
                    Value = "True"
                };

                // The request body is a single setting list with one entry, APIFirst = "True". It
                // is wrapped in audioProfileStateRequest and serialized again for the second call,
                // so both requests carry the same payload.
                Evritra.Multimedia.PayloadTypes.SettingList settingList = new Evritra.Multimedia.PayloadTypes.SettingList();
                settingList.Setting.Add(setting1);

                AudioProfileStateRequest audioProfileStateRequest = new AudioProfileStateRequest();
                audioProfileStateRequest.SettingList.Add(settingList);

                // This flag stays false on a null response, a null payload, an empty capability
                // list or a missing IsDolbyAudioProfile entry. In each of those cases the state
                // request is skipped and no Dolby metric is recorded.
                bool bDolbySupported = false;

                Request request = new Request()
                {
                    Contract = "SystemManagement.AudioProfile",
                    Command = "Get-Capability",
                    Payload = JsonConvert.SerializeObject(audioProfileStateRequest)
                };

                string strResponsefromDU = _rpcClient.MakeRequest(request.ToJson());
                LogUtil.Logger.Info("Response for [" + request.Contract + "]: [" + request.Command + "]" + Environment.NewLine + "request:" + Environment.NewLine + request.Payload + "response:" + Environment.NewLine + strResponsefromDU + Environment.NewLine);

                if (strResponsefromDU != null)
                {
                    // An unavailable service on the capability call returns at once, so the state
                    // request is never attempted.
                    int errorCode = Response.FromJson(strResponsefromDU).ErrorCode;
                    if (HeartBeatMetrics.IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, "DolbySettings");
                        return;
                    }

                    string strPayloadIn = Response.FromJson(strResponsefromDU).Payload;
                    if (strPayloadIn != null)
                    {
                        CapabilityResponse capabilityResponse = JsonConvert.DeserializeObject<CapabilityResponse>(strPayloadIn);
                        // The null-conditional yields a null int? when deserialization returned
                        // null, and comparing null with 0 using > gives false, so a null response
                        // falls through without setting the flag.
                        if (capabilityResponse?.CapabilityList.Count > 0 )
                        {
                            if (capabilityResponse.CapabilityList[0].Capability != null)
                            {
                                // Only the first entry of CapabilityList is examined. Find matches
                                // the key exactly and case-sensitively and returns the first
                                // match, or null.
                                Capability capabilityDolby = capabilityResponse.CapabilityList[0].Capability.Find(i => i.Key == "IsDolbyAudioProfile");
                                if (capabilityDolby != null)
                                {
                                    // ToLower makes this comparison ignore case, so "True", "TRUE"
                                    // and "true" all mark Dolby as supported, while "1" or "yes"
                                    // do not.
                                    if (capabilityDolby.Value.ToLower() == "true")
                                    {
                                        bDolbySupported = true;
                                    }
                                }
                            }
                        }
                    }
                }

                // The state request reuses the request variable and the response string from the
                // capability call, replacing both.
                if (bDolbySupported)
                {
                    // Get detailed metrics only when current platform supports Dolby
                    request = new Request()
                    {
                        Contract = "SystemManagement.AudioProfile",
                        Command = "Get-AudioProfileState",
                        Payload = JsonConvert.SerializeObject(audioProfileStateRequest)
                    };

                    strResponsefromDU = _rpcClient.MakeRequest(request.ToJson());
                    LogUtil.Logger.Info("Response for [" + request.Contract + "]: [" + request.Command + "]" + Environment.NewLine + "request:" + Environment.NewLine + request.Payload + "response:" + Environment.NewLine + strResponsefromDU + Environment.NewLine);

                    if (strResponsefromDU != null)
                    {
                        // An unavailable service on the second call also ends the method. Nothing
                        // from either call has been added to the dictionary at that point.
                        int errorCode = Response.FromJson(strResponsefromDU).ErrorCode;
                        if (HeartBeatMetrics.IsServiceRPCNotAavailable(errorCode))
                        {
                            UpdateCancelLabel(errorCode, "DolbySettings");
                            return;
                        }

                        string strPayloadIn = Response.FromJson(strResponsefromDU).Payload;
                        if (strPayloadIn != null)
                        {
                            AudioProfileStateResponse audioProfileStateResponse = JsonConvert.DeserializeObject<AudioProfileStateResponse>(strPayloadIn);
                            // As with the capability response, only SettingList[0] is read. Other
                            // entries in the list are ignored.
                            if (audioProfileStateResponse?.SettingList.Count > 0)
                            {
                                if (audioProfileStateResponse.SettingList[0].Setting != null)
                                {
                                    // Each key is tested with its own if rather than an else-if
                                    // chain, and keys are compared ordinally ignoring case. A key
                                    // that appears twice in the list is processed twice.
                                    foreach (Evritra.Multimedia.PayloadTypes.Setting item in audioProfileStateResponse.SettingList[0].Setting)
                                    {
                                        if (EqualOrdinalIgnoreCase(item.Key, "IsAudioProfileEnabled"))
                                        {
                                            // The toggle defaults to Off, and only a value that
                                            // EqualCultureIgnoreCase matches to "true" turns it
                                            // On. So "false", "error" and an empty value all
                                            // record Off.
                                            string bEnableDolbyToggleButton = OFF_VALUE_STR;
                                            if (EqualCultureIgnoreCase(item.Value, "true")) bEnableDolbyToggleButton = ON_VALUE_STR;
                                            _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.DolbySettings.EnableToggleButton", bEnableDolbyToggleButton);
                                        }

                                        if (EqualOrdinalIgnoreCase(item.Key, "CurrentAudioProfile"))
                                        {
                                            // The current profile is recorded as its raw value
                                            // unless it matches "error". For example, a value such
                                            // as "Music" is stored unchanged.
                                            if (!EqualCultureIgnoreCase(item.Value, "error"))
                                            {
                                                _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.DolbySettings.Profile", item.Value);
                                            }
                                        }

                                        if (EqualOrdinalIgnoreCase(item.Key, "VoIPStatus"))
                                        {
                                            string bEnableDolbyVoIP = OFF_VALUE_STR;
                                            if (EqualCultureIgnoreCase(item.Value, "true")) bEnableDolbyVoIP = ON_VALUE_STR;
                                            _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.DolbySettings.VoIPStatus", bEnableDolbyVoIP);
                                        }

                                        if (EqualOrdinalIgnoreCase(item.Key, "EntertainmentStatus"))
                                        {
                                            // This is an exact, case-sensitive comparison, so only
                                            // "NotSupport" suppresses the entry. A value of
                                            // "error" is not excluded here and therefore records
                                            // Off.
                                            if (item.Value != "NotSupport")
                                            {
                                                string bEnableDolbyEntertainment = OFF_VALUE_STR;
                                                if (EqualCultureIgnoreCase(item.Value, "true")) bEnableDolbyEntertainment = ON_VALUE_STR;
                                                _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.DolbySettings.EntertainmentStatus", bEnableDolbyEntertainment);
                                            }
                                        }

                                        if (EqualOrdinalIgnoreCase(item.Key, "ECourseStatus"))
                                        {
                                            // ECourseStatus is skipped for both "error", matched
                                            // ignoring case, and the exact string "NotSupport".
                                            // Every other value records On or Off.
                                            if (!EqualCultureIgnoreCase(item.Value, "error"))
                                            {
                                                if (item.Value != "NotSupport")
                                                {
                                                    string bEnableDolbyECourse = OFF_VALUE_STR;
                                                    if (EqualCultureIgnoreCase(item.Value, "true")) bEnableDolbyECourse = ON_VALUE_STR;
                                                    _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.DolbySettings.ECourseStatus", bEnableDolbyECourse);
                                                }
                                            }
                                        }
                                    }
                                }

                                // Logged once the first setting list has a non-null Setting
                                // collection, whether or not any recognized key was found.
                                LogUtil.Logger.Info("Dolby: Deserialize success");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed. Dolby keys added before the throw remain in
                // the dictionary.
                LogUtil.Logger.Info("DolbySettings Exception: " + e.Message);
            }
        }

        /**
         Function below is for sending Metrics for EvritraCleanSound Settings
        */
        static bool EvritraCleanSoundSettings()
        {
            // This is the method's return value. It becomes true only when the capability response
            // reports IsCleanSoundSupported as "true", and once set it stays true even if the
            // later state request fails or throws.
            bool bSupitWithCleanSound = false;

            try
            {
                // Unlike the other requests in this class, the CleanSound requests are sent with a
                // null payload. The log line therefore shows nothing after "request:".
                Request request = new Request()
                {
                    Contract = "SystemManagement.CleanSound",
                    Command = "Get-Capability",
                    Payload = null
                };

                string strResponsefromDU = _rpcClient.MakeRequest(request.ToJson());
                LogUtil.Logger.Info("Response for [" + request.Contract + "]: [" + request.Command + "]" + Environment.NewLine + "request:" + Environment.NewLine + request.Payload + "response:" + Environment.NewLine + strResponsefromDU + Environment.NewLine);

                if (strResponsefromDU != null)
                {
                    int errorCode = Response.FromJson(strResponsefromDU).ErrorCode;
                    if (HeartBeatMetrics.IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, "EvritraCleanSoundSettings");
                        return bSupitWithCleanSound;
                    }

                    string strPayloadIn = Response.FromJson(strResponsefromDU).Payload;
                    if (strPayloadIn != null)
                    {
                        // The capability answer is read with the same AudioProfileStateResponse
                        // type as the state answer, taking the flag from the Setting entries of
                        // the first list.
                        AudioProfileStateResponse audioProfileStateResponse = JsonConvert.DeserializeObject<AudioProfileStateResponse>(strPayloadIn);
                        if (audioProfileStateResponse?.SettingList.Count > 0)
                        {
                            if (audioProfileStateResponse.SettingList[0].Setting != null)
                            {
                                // Find compares the key exactly and case-sensitively, so a key
                                // written "iscleansoundsupported" would leave the flag false.
                                Evritra.Multimedia.PayloadTypes.Setting item = audioProfileStateResponse.SettingList[0].Setting.Find(i => i.Key == "IsCleanSoundSupported");
                                if (item != null)
                                {
                                    if (EqualCultureIgnoreCase(item.Value, "true"))
                                        bSupitWithCleanSound = true;
                                }
                            }
                        }
                    }
                }

                // The capability metric is recorded whenever execution reaches this line,
                // including after a null response, which records "NotSupported". It is not
                // recorded after the early return above or when an exception occurs before this
                // line.
                _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.EvritraCleanSoundSettings.Capability", bSupitWithCleanSound ? "Supported" : "NotSupported");
                if (bSupitWithCleanSound)
                {
                    // Get detailed metrics only when current platform supports CleanSound
                    request = new Request()
                    {
                        Contract = "SystemManagement.CleanSound",
                        Command = "Get-AudioProfileState",
                        Payload = null
                    };

                    // The second request is sent only when the capability is supported, and it
                    // replaces the earlier request and response variables.
                    strResponsefromDU = _rpcClient.MakeRequest(request.ToJson());
                    LogUtil.Logger.Info("Response for [" + request.Contract + "]: [" + request.Command + "]" + Environment.NewLine + "request:" + Environment.NewLine + request.Payload + "response:" + Environment.NewLine + strResponsefromDU + Environment.NewLine);

                    if (strResponsefromDU != null)
                    {
                        int errorCode = Response.FromJson(strResponsefromDU).ErrorCode;
                        if (HeartBeatMetrics.IsServiceRPCNotAavailable(errorCode))
                        {
                            // The early return here yields true, because the capability flag was
                            // already set and its metric already recorded.
                            UpdateCancelLabel(errorCode, "EvritraCleanSoundSettings");
                            return bSupitWithCleanSound;
                        }

                        string strPayloadIn = Response.FromJson(strResponsefromDU).Payload;
                        if (strPayloadIn != null)
                        {
                            AudioProfileStateResponse audioProfileStateResponse = JsonConvert.DeserializeObject<AudioProfileStateResponse>(strPayloadIn);
                            if (audioProfileStateResponse?.SettingList.Count > 0)
                            {
                                if (audioProfileStateResponse.SettingList[0].Setting != null)
                                {
                                    // These values are collected during the loop and used after
                                    // it. The -1 means no DeviceType entry was parsed, and null
                                    // means no usable profile was seen.
                                    int deviceTypeValue = -1;
                                    string cleanSoundProfile = null;
                                    foreach (Evritra.Multimedia.PayloadTypes.Setting item in audioProfileStateResponse.SettingList[0].Setting)
                                    {
                                        if (EqualOrdinalIgnoreCase(item.Key, "IsAudioProfileEnabled"))
                                        {
                                            string bEnableCleanSoundToggleButton = OFF_VALUE_STR;
                                            if (EqualCultureIgnoreCase(item.Value, "true")) bEnableCleanSoundToggleButton = ON_VALUE_STR;
                                            _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.EvritraCleanSoundSettings.EnableToggleButton", bEnableCleanSoundToggleButton);
                                        }

                                        if (EqualOrdinalIgnoreCase(item.Key, "CurrentAudioProfile"))
                                        {
                                            if (!EqualCultureIgnoreCase(item.Value, "error"))
                                            {
                                                _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.EvritraCleanSoundSettings.Profile", item.Value);
                                                // The profile is also kept for the headphone profile
                                                // metric, which can only be decided once DeviceType
                                                // is known.
                                                cleanSoundProfile = item.Value;
                                            }
                                        }

                                        int deviceType;
                                        // TryParse runs only when the key matches, because &&
                                        // short-circuits. A non-numeric DeviceType adds no entry
                                        // and leaves deviceTypeValue unchanged.
                                        if (EqualOrdinalIgnoreCase(item.Key, "DeviceType") && Int32.TryParse(item.Value, out deviceType))
                                        {
                                            // Device types 2, 3 and 4 record the string "True" and
                                            // every other parsed number records "False". For
                                            // example, 3 gives "True" and 1 gives "False". These
                                            // are plain strings, not ON_VALUE_STR or
                                            // OFF_VALUE_STR.
                                            string bHeadsetConnect = "False";
                                            if (deviceType == 2)
                                                bHeadsetConnect = "True";
                                            else if (deviceType == 3)
                                                bHeadsetConnect = "True";
                                            else if (deviceType == 4)
                                                bHeadsetConnect = "True";
                                            _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.EvritraCleanSoundSettings.HeadphoneConnected", bHeadsetConnect);
                                            // If DeviceType appears more than once, each parsed
                                            // entry adds a metric, and the last one decides
                                            // deviceTypeValue.
                                            deviceTypeValue = deviceType;
                                        }
                                    }
                                    // The check runs after the loop, so it does not matter whether
                                    // DeviceType or CurrentAudioProfile comes first in the list.
                                    // For example, DeviceType 2 with profile "Voice" adds
                                    // HeadphoneProfile "Voice", while DeviceType 1 adds nothing.
                                    if ((deviceTypeValue == 2) || (deviceTypeValue == 3) || (deviceTypeValue == 4))
                                    {
                                        if (cleanSoundProfile != null)
                                        {
                                            _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.EvritraCleanSoundSettings.HeadphoneProfile", cleanSoundProfile);
                                        }
                                    }

                                    LogUtil.Logger.Info("EvritraCleanSound: Deserialize success");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("EvritraCleanSoundSettings Exception: " + e.Message);
            }

            // This is reached on the normal path and after a caught exception, so callers get the
            // capability result even when reading the details failed.
            return bSupitWithCleanSound;
        }

        /*
         Function below is for sending Metrics about MicrophoneSettings
        */
        static void MicrophoneSettings()
        {
            // Sends one Get-MicrophoneSettings request and maps up to five keys from the first
            // setting list. Each key gets its own value rules.
            try
            {
                Request request = new Request()
                {
                    Contract = "SystemManagement.Audio",
                    Command = "Get-MicrophoneSettings",
                    Payload = ""
                };

                string strResponsefromDU = _rpcClient.MakeRequest(request.ToJson());
                LogUtil.Logger.Info("Response for [" + request.Contract + "]: [" + request.Command + "]" + Environment.NewLine + "request:" + Environment.NewLine + request.Payload + "response:" + Environment.NewLine + strResponsefromDU + Environment.NewLine);

                if (strResponsefromDU != null)
                {
                    int errorCode = Response.FromJson(strResponsefromDU).ErrorCode;
                    if (HeartBeatMetrics.IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, "MicrophoneSettings");
                        return;
                    }

                    string strPayloadIn = Response.FromJson(strResponsefromDU).Payload;
                    if (strPayloadIn != null)
                    {
                        MicrophoneSettingsResponse microphoneSettingsResponse = JsonConvert.DeserializeObject<MicrophoneSettingsResponse>(strPayloadIn);
                        if (microphoneSettingsResponse != null)
                        {
                            // Unlike the Dolby and CleanSound methods, this one checks SettingList
                            // for null explicitly before reading its count.
                            if (microphoneSettingsResponse.SettingList != null && microphoneSettingsResponse.SettingList.Count > 0)
                            {
                                if (microphoneSettingsResponse.SettingList[0].Setting != null)
                                {
                                    foreach (Evritra.Multimedia.PayloadTypes.Setting item in microphoneSettingsResponse.SettingList[0].Setting)
                                    {
                                        // CurrentMode is recorded as its raw value unless it
                                        // matches "NotSupported", compared ordinally ignoring
                                        // case. Both comparisons are ordinal here, while the
                                        // toggle checks in the other methods use
                                        // EqualCultureIgnoreCase.
                                        if (EqualOrdinalIgnoreCase(item.Key, "CurrentMode") && !EqualOrdinalIgnoreCase(item.Value, "NotSupported"))
                                        {
                                            _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.MicrophoneSettings.OptimizedMode", item.Value);
                                        }

                                        if (EqualOrdinalIgnoreCase(item.Key, "Microphone-KeyboardNoiseSuppression"))
                                        {
                                            // Only the exact strings "1" (On) and "0" (Off) are
                                            // recorded. A value such as "true" or " 1" leaves the
                                            // string empty, and nothing is added.
                                            string strToggleButton = string.Empty;
                                            if (item.Value == "1") strToggleButton = ON_VALUE_STR;
                                            if (item.Value == "0") strToggleButton = OFF_VALUE_STR;
                                            if (strToggleButton != string.Empty)
                                            {
                                                _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.MicrophoneSettings.SuppressKeyboardNoiseToggleButton", strToggleButton);
                                            }
                                        }

                                        if (EqualOrdinalIgnoreCase(item.Key, "Microphone-VoiceEffect"))
                                        {
                                            string strToggleButton_Voice = string.Empty;
                                            // This toggle uses a different encoding: "2" means On
                                            // and "1" means Off. So "0" or any other value adds no
                                            // VoiceEffect entry.
                                            if (item.Value == "2") strToggleButton_Voice = ON_VALUE_STR;
                                            else if (item.Value == "1") strToggleButton_Voice = OFF_VALUE_STR;
                                            if (strToggleButton_Voice != string.Empty)
                                            {
                                                _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.MicrophoneSettings.VoiceEffectToggleButton", strToggleButton_Voice);
                                            }
                                        }

                                        if (EqualOrdinalIgnoreCase(item.Key, "Microphone-AutomaticAudioOptimization"))
                                        {
                                            string strToggleButton_AudioOpt = string.Empty;
                                            // Like keyboard noise suppression, "1" is On and "0"
                                            // is Off, and any other value records nothing.
                                            if (item.Value == "1") strToggleButton_AudioOpt = ON_VALUE_STR;
                                            else if (item.Value == "0") strToggleButton_AudioOpt = OFF_VALUE_STR;
                                            if (strToggleButton_AudioOpt != string.Empty)
                                            {
                                                _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.MicrophoneSettings.AutoAudioOptToggleButton", strToggleButton_AudioOpt);
                                            }
                                        }

                                        if (EqualOrdinalIgnoreCase(item.Key, "Microphone-DeviceFriendlyName"))
                                        {
                                            // A null friendly name is recorded as "Unknown". An
                                            // empty string is not null, so it is stored as an
                                            // empty name.
                                            string str_MicroPhoneName = item.Value ?? "Unknown";
                                            _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.MicrophoneSettings.DefaultMicrophoneName", str_MicroPhoneName);
                                        }
                                    }

                                    // Logged whenever the first list has a non-null Setting
                                    // collection, even if no key matched.
                                    LogUtil.Logger.Info("Microphone: Deserialize success");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, and microphone keys added before the throw
                // remain.
                LogUtil.Logger.Info("MicrophoneSettings Exception: " + e.Message);
            }
        }

        /**
         Function below is for sending Metrics about KeyboardBacklight
        */
        static void KeyboardBacklight()
        {
            // Reads keyboard settings through the keyboard contract's get-backlight command. It
            // records the level type, mode, reserve and auto-dim metrics only when the backlight
            // level setting parses to something other than NoCapability.
            try
            {
                Request request = new Request()
                {
                    Contract = KeyboardContractConstants.Get.ContractName,
                    Command = KeyboardContractConstants.Get.CommandNameGetBacklight,
                    Payload = ""
                };

                string strResponsefromDU = _rpcClient.MakeRequest(request.ToJson());
                LogUtil.Logger.Info("Response for [" + request.Contract + "]: [" + request.Command + "]" + Environment.NewLine + "request:" + Environment.NewLine + request.Payload + "response:" + Environment.NewLine + strResponsefromDU + Environment.NewLine);

                if (strResponsefromDU != null)
                {
                    int errorCode = Response.FromJson(strResponsefromDU).ErrorCode;
                    if (HeartBeatMetrics.IsServiceRPCNotAavailable(errorCode))
                    {
                        HeartBeatMetrics.UpdateCancelLabel(errorCode, "KeyboardBacklight");
                        return;
                    }
                    string strPayloadIn = Response.FromJson(strResponsefromDU).Payload;
                    if (strPayloadIn != null)
                    {
                        var settingsMessage = JsonConvert.DeserializeObject<KeyboardSettingsResponse>(strPayloadIn);
                        // The null-conditional chain makes setting null if the response, List or
                        // Items is null, and the lookup compares keys with ==, which is exact and
                        // case-sensitive.
                        var setting = settingsMessage?.List?.Items?.FirstOrDefault(i => i.key == KeyboardContractConstants.Get.ValueKeyboardBacklightLevel);
                        if (setting != null)
                        {
                            BacklightMaxLevelType levelType = BacklightMaxLevelType.NoCapability;
                            // Enum.TryParse accepts names and also numeric strings, so a number
                            // parses even when it matches no named member. A value that fails to
                            // parse, or that equals NoCapability, skips every backlight metric.
                            if (Enum.TryParse<BacklightMaxLevelType>(setting.value, out levelType) && levelType != BacklightMaxLevelType.NoCapability)
                            {
                                // Keyboard metrics go through AddItemForVanNBaiying instead of
                                // adding to _settingsDictionary directly as the audio methods do.
                                AddItemForVanNBaiying("Features.HardwareSettings.Input.KeyboardBacklight.LevelType", levelType.ToString());

                                // List and Items can be dereferenced here without checks, because
                                // finding the level setting above required both to be non-null.
                                var kbLightStatusSetting = settingsMessage.List.Items.FirstOrDefault(i => i.key == KeyboardContractConstants.Get.ValueKeyboardBacklightStatus);
                                if (kbLightStatusSetting != null)
                                {
                                    BacklightLevelType levelNum = BacklightLevelType.Off;
                                    string levelStr = kbLightStatusSetting.value;
                                    // levelStr starts as the raw value but is recorded only after
                                    // a successful parse, so an unparsable status adds no Mode
                                    // entry.
                                    if (Enum.TryParse<BacklightLevelType>(kbLightStatusSetting.value, out levelNum))
                                    {
                                        levelStr = levelNum.ToString();
                                        AddItemForVanNBaiying("Features.HardwareSettings.Input.KeyboardBacklight.Mode", levelStr);
                                    }
                                }



                                // Reserve and auto-dim are looked up by literal key names. Each is
                                // recorded as its raw value unless that value equals
                                // "NoCapability", compared with the invariant culture ignoring
                                // case.
                                kbLightStatusSetting = settingsMessage.List.Items.FirstOrDefault(i => i.key == "KeyboardBacklightReserve");
                                if ((kbLightStatusSetting != null) && (!kbLightStatusSetting.value.Equals("NoCapability", StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    AddItemForVanNBaiying("Features.HardwareSettings.Input.KeyboardBacklight.Reserve", kbLightStatusSetting.value);
                                }

                                kbLightStatusSetting = settingsMessage.List.Items.FirstOrDefault(i => i.key == "KeyboardBacklightAutoDimStatus");
                                if ((kbLightStatusSetting != null) && (!kbLightStatusSetting.value.Equals("NoCapability", StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    AddItemForVanNBaiying("Features.HardwareSettings.Input.KeyboardBacklight.AutoDimStatus", kbLightStatusSetting.value);
                                }
                            }

                            // This is logged whenever the level setting exists, even when it was
                            // NoCapability and nothing was recorded.
                            LogUtil.Logger.Info("backlight: Deserialize success");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("KeyboardBacklight Exception: " + e.Message);
            }
        }

        /*
                 Function below is for sending Metrics about IdeaFnLock
           */
        static void IdeaFnLock()
        {
            // Requests the keyboard Fn lock status and records a single Mode metric, derived
            // through GetStateValue, when the response contains the Fn lock key.
            try
            {
                Request request = new Request()
                {
                    Contract = KeyboardContractConstants.Get.ContractName,
                    Command = KeyboardContractConstants.Get.CommandNameGetFnLockStatus,
                    Payload = ""
                };

                string strResponsefromDU = _rpcClient.MakeRequest(request.ToJson());
                LogUtil.Logger.Info("Response for [" + request.Contract + "]: [" + request.Command + "]" + Environment.NewLine + "request:" + Environment.NewLine + request.Payload + "response:" + Environment.NewLine + strResponsefromDU + Environment.NewLine);

                if (strResponsefromDU != null)
                {
                    int errorCode = Response.FromJson(strResponsefromDU).ErrorCode;
                    if (HeartBeatMetrics.IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, "IdeaFnLock");
                        return;
                    }

                    string strPayloadIn = Response.FromJson(strResponsefromDU).Payload;
                    if (strPayloadIn != null)
                    {
                        var settingsMessage = JsonConvert.DeserializeObject<KeyboardSettingsResponse>(strPayloadIn);
                        // Each level of the response is null-checked before the lookup, so a
                        // partial payload skips the metric instead of throwing.
                        if ((settingsMessage != null) && (settingsMessage.List != null) && (settingsMessage.List.Items != null))
                        {
                            var setting = settingsMessage.List.Items.FirstOrDefault(i => i.key == KeyboardContractConstants.Get.ValueFnLockStatus);
                            if (setting != null)
                            {
                                // GetStateValue receives the raw value twice along with "On" and
                                // "Off". Only a non-null, non-empty result is recorded, so an
                                // empty result adds no FnLock entry.
                                var value = GetStateValue(setting.value, setting.value, "On", "Off");
                                if (string.IsNullOrEmpty(value) == false)
                                {
                                    _settingsDictionary.Add("Features.HardwareSettings.Input.FnLock.Mode", value);
                                }
                            }

                            // Logged whenever the response and its item list are present, even
                            // when the Fn lock key was missing.
                            LogUtil.Logger.Info("FnLock: Deserialize success");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed like in the other methods, so a failure here
                // is not thrown to the caller.
                LogUtil.Logger.Info("IdeaFnLock Exception: " + e.Message);
            }
        }
    }
}
