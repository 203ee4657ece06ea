/*
 * Reads hardware settings for cooling, presence detection, flip-to-boot and privacy protection
 * from device services and records them as readable values in the shared settings collection. Each
 * private static method sends requests through the shared _rpcClient, logs the raw response,
 * parses the JSON payload, and turns the values into labels such as "On"/"Off" before storing them
 * through AddItemForVanNBaiying or directly in _settingsDictionary. ZeroTouch first asks a
 * HumanPresenceDetection client and uses the RPC service only as a fallback. Whenever
 * IsServiceRPCNotAavailable accepts a response's error code, the method passes that code and its
 * own name to UpdateCancelLabel and returns. Each method catches its own exceptions and only logs
 * them, so a failure in one collector does not reach the caller.
 */
using System;
using Evritra.Modern.Contracts.SmartSense;
using CapabilityResponse = HeartbeatMetrics.Model.Power.CapabilityResponse;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Registry;
using Newtonsoft.Json;
using SmartSenseHsaRpcClient;
using System.Collections.Generic;
using DeviceSettingsHeartbeatAddin.Model.PrivacyProtection;
using DeviceSettingsHeartbeatAddin.Model.ALS;
using DeviceSettingsHeartbeatAddin.Model.ZeroTouch;
using HeartbeatMetrics.Model.Power;
using DeviceSettingsHeartbeatAddin.Utils;

namespace DeviceSettingsHeartbeatAddin
{
    public partial class HeartBeatMetrics
    {
        /// <summary>
        /// Sends two requests on the same contract: a capability query that records the highest
        /// cooling version found, then an ITS-mode query. A null response or null payload in the
        /// first call does not stop the second call. A null capability object, or one with none of
        /// the six version flags, returns before the second call is made.
        /// </summary>
        private static void IdeaIntelligentCooling()
        {
            try
            {
                Request request;
                // The same variable is reassigned for the ITS-mode request further down, so its
                // Contract and Command are read again for the second log line.
                request = new Request
                {
                    Contract = ContractConstants.Get.ContractName,
                    Command = ContractConstants.Get.CommandNameGetCapability,
                    Payload = ""
                };
                // MakeRequest may return null. The log line below still runs then and just writes
                // an empty response.
                var response = _rpcClient.MakeRequest(request.ToJson());
                LogUtil.Logger.Info("Response for [" + request.Contract + "]: [" + request.Command + "]" + Environment.NewLine +
                        "request:" + Environment.NewLine +
                        request.Payload +
                        "response:" + Environment.NewLine +
                        response +
                        Environment.NewLine);
                if (response != null)
                {
                    // The response JSON is parsed here for the error code and parsed again below
                    // for the payload.
                    int errorCode = Serialization<Response>.FromJson(response)
                        .ErrorCode;
                    // Returning here also skips the ITS-mode request, so an unavailable service
                    // yields no cooling entries at all.
                    if (IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, "IdeaIntelligentCooling");
                        return;
                    }
                    else
                    {
                        var resPayload = Serialization<Response>.FromJson(response)
               .Payload;
                        if (resPayload != null)
                        {
                            CapabilityResponse capabilityResponse = JsonConvert.DeserializeObject<CapabilityResponse>(resPayload);
                            // The mask combines all six version flags. A result of zero means none
                            // is present, and the method returns before the mode query. Example:
                            // Capabilities holding only ITS4 gives a non-zero mask, so the method
                            // continues.
                            if (capabilityResponse == null || (capabilityResponse.Capabilities & (CapabilityType.ITS3 | CapabilityType.ITS4 | CapabilityType.ITS5 | CapabilityType.DispatcherV2 | CapabilityType.DispatcherV3 | CapabilityType.DispatcherV4)) == 0)
                            {
                                return;
                            }
                            else
                            {
                                // The else-if chain checks from newest to oldest and records only
                                // the first match. Example: ITS5 together with DispatcherV2
                                // records "DispatcherV2".
                                if ((capabilityResponse.Capabilities & CapabilityType.DispatcherV4) == CapabilityType.DispatcherV4)
                                {
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.ITS.Version", "DispatcherV4");
                                }
                                else if ((capabilityResponse.Capabilities & CapabilityType.DispatcherV3) == CapabilityType.DispatcherV3)
                                {
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.ITS.Version", "DispatcherV3");
                                }
                                else if ((capabilityResponse.Capabilities & CapabilityType.DispatcherV2) == CapabilityType.DispatcherV2)
                                {
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.ITS.Version", "DispatcherV2");
                                }
                                else if ((capabilityResponse.Capabilities & CapabilityType.ITS5) == CapabilityType.ITS5)
                                {
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.ITS.Version", "ITS5");
                                }
                                else if ((capabilityResponse.Capabilities & CapabilityType.ITS4) == CapabilityType.ITS4)
                                {
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.ITS.Version", "ITS4");
                                }
                                else if ((capabilityResponse.Capabilities & CapabilityType.ITS3) == CapabilityType.ITS3)
                                {
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.ITS.Version", "ITS3");
                                }
                                // This is logged even when the chain matched nothing. That cannot
                                // happen here, because the mask check above guarantees one of the
                                // six flags.
                                LogUtil.Logger.Info("Idea intelligent cooling: Deserialize success");
                            }
                        }
                    }
                }

                // The mode query sends a settingList that sets UISupportGeekMode to True, instead
                // of an empty payload.
                request = new Request
                {
                    Contract = ContractConstants.Get.ContractName,
                    Command = ContractConstants.Get.CommandNameGetITSMode,
                    Payload = "{\"settingList\":[{\"key\":\"UISupportGeekMode\",\"value\":\"True\"}]}"
                };
                response = _rpcClient.MakeRequest(request.ToJson());
                LogUtil.Logger.Info("Response for [" + request.Contract + "]: [" + request.Command + "]" + Environment.NewLine +
                       "request:" + Environment.NewLine +
                       request.Payload +
                       "response:" + Environment.NewLine +
                       response +
                       Environment.NewLine);
                if (response != null)
                {
                    int errorCode = Serialization<Response>.FromJson(response)
                         .ErrorCode;
                    // Same availability check as in the first call. Entries already added for the
                    // version stay recorded.
                    if (IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, "IdeaIntelligentCooling");
                        return;
                    }
                    else
                    {
                        var resPayload = Serialization<Response>.FromJson(response)
                            .Payload;
                        if (resPayload != null)
                        {
                            PowerSettingsResponse powerResResponse = JsonConvert.DeserializeObject<PowerSettingsResponse>(resPayload);
                            // Every field of the settings response is nullable. A field that is
                            // missing from the payload produces no entry.
                            if (powerResResponse != null)
                            {
                                if (powerResResponse.ITSMode != null)
                                {
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.ITS.CurrentMode", powerResResponse.ITSMode.ToString());
                                }
                                if (powerResResponse.IsAutoTransitionEnabled != null)
                                {
                                    // The null check above makes the cast valid. True is reported
                                    // as "On" and false as "Off".
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.ITS.ITSAutoTransition", (bool)powerResResponse.IsAutoTransitionEnabled ? "On" : "Off");
                                }
                                // These two flags are recorded only when true. False and missing
                                // both leave the key out, so readers cannot tell them apart.
                                if (powerResResponse.ShowBsmAsQuietBsm != null && (bool)powerResResponse.ShowBsmAsQuietBsm)
                                {
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.ITS.ShowBsmAsQuietBsm", "True");
                                }
                                if (powerResResponse.ShowGeekAsCreator != null && (bool)powerResResponse.ShowGeekAsCreator)
                                {
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.ITS.ShowGeekAsCreator", "True");
                                }
                                // This is the error code carried inside the payload, separate from
                                // the RPC-level ErrorCode read above.
                                if (powerResResponse.ErrorCode != null)
                                {
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.ITS.ErrorCode", powerResResponse.ErrorCode.ToString());
                                }
                                LogUtil.Logger.Info("idea intelligent cooling: Deserialize success");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged at Info level. Entries added before the failure remain in
                // the collection.
                LogUtil.Logger.Info("IdeaIntelligentCooling Exception: " + ex.Message);
            }

        }
        #region detection

        /// <summary>
        /// Collects presence-detection settings from two sources. If the HumanPresenceDetection
        /// client reports Capacity, everything comes from that client and the method returns. If
        /// Capacity is false, or the first block throws, the method falls back to the
        /// Get-HPDSettings RPC on the SmartSense contract.
        /// </summary>
        private static void ZeroTouch()
        {
            try
            {
                // The using block disposes the client on every exit, including the early return
                // after collection.
                using (var client = new HumanPresenceDetection())
                {
                    LogUtil.Logger.Info("ZeroTouch HumanPresenceDetection Calling");
                    var settings = client.GetAllSetting();
                    if (settings.Capacity)
                    {
                        LogUtil.Logger.Info("ZeroTouch HumanPresenceDetection Capacity is true");
                        // The Get...ValueState helpers turn each raw value into a label. The
                        // checks below add only results that are not null, empty or whitespace.
                        var zeroTouchLogin = GetBoolValueState(settings.ApproachEnabled, "On", "Off");
                        var wakeAutoAdjust = GetBoolValueState(settings.ApproachDistanceAutoAdjust, "On", "Off");
                        var approachDistance = GetApproachDistanceTypeValueState(settings.ApproachDistance, "Near", "Middle", "Far");
                        var faceIdRegistered = GetBoolValueState(settings.FaceIdRegistered, "On", "Off");
                        var zeroTouchLock = GetBoolValueState(settings.PresenceLeaveEnabled, "On", "Off");
                        var leaveAutoAdjust = GetBoolValueState(settings.PresenceLeaveDistanceAutoAdjust, "On", "Off");
                        var leaveDistanceThreshold = GetPresenceLeaveDistanceTypeValueState(settings.PresenceLeaveDistance, "Near", "Middle", "Far");
                        // The lock-wait helper also receives the sensor type, unlike the other
                        // conversions.
                        var lockWait = GetPresenceLeaveWaitTimeTypeValueState(settings.PresenceLeaveWaitTime, "Fast", "Medium", "Slow", settings.SensorType);
                        var cameraDetect = GetBoolValueState(settings.PresenceLeaveCameraAssist, "Checked", "UnChecked");
                        var videoPlayback = GetBoolValueState(settings.VideoAutoPauseResumeEnabled, "On", "Off");

                        if (!string.IsNullOrWhiteSpace(zeroTouchLogin))
                        {
                            AddItemForVanNBaiying("Features.HardwareSettings.SmartSettings.IntelligentSecurity.ZeroTouchLogin", zeroTouchLogin);
                        }

                        if (!string.IsNullOrWhiteSpace(approachDistance))
                        {
                            _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentSecurity.ApproachDistance", approachDistance);
                        }
                        if (!string.IsNullOrWhiteSpace(faceIdRegistered))
                        {
                            _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentSecurity.FaceIdRegistered", faceIdRegistered);
                        }
                        if (!string.IsNullOrWhiteSpace(zeroTouchLock))
                        {
                            // This key string, including its trailing space, is the same one the
                            // RPC fallback writes, so both paths produce the same key.
                            AddItemForVanNBaiying("Features.HardwareSettings.SmartSettings.IntelligentSecurity.ZeroTouchLock ", zeroTouchLock);
                        }                     
                        if (!string.IsNullOrWhiteSpace(leaveDistanceThreshold))
                        {
                            _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentSecurity.LeaveDistanceThreshold", leaveDistanceThreshold);
                        }
                        if (!string.IsNullOrWhiteSpace(lockWait))
                        {
                            _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentSecurity.LeaveWait", lockWait);
                        }
                        if (!string.IsNullOrWhiteSpace(videoPlayback))
                        {
                            AddItemForVanNBaiying("Features.HardwareSettings.SmartSettings.IntelligentMedia.VideoPlayback", videoPlayback);
                        }
                        //Specifying Nose sensor type to not collect $denominator metrics
                        if (settings.SensorType != SensorType.Nose)
                        { 
                        if (!string.IsNullOrWhiteSpace(wakeAutoAdjust))
                        {
                            _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentSecurity.WakeAutoAdjust", wakeAutoAdjust);
                        }
                        if (!string.IsNullOrWhiteSpace(leaveAutoAdjust))
                        {
                            _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentSecurity.LeaveAutoAdjust", leaveAutoAdjust);
                        }
                        if (!string.IsNullOrWhiteSpace(cameraDetect))
                        {
                            _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentSecurity.CameraDetect", cameraDetect);
                        }
                        }

                        // EnabledYogaMode is a nullable flag set. When it is null, no YogaMode
                        // entry is written.
                        if (settings.EnabledYogaMode != null)
                        {
                            // Builds a list in the fixed order Clamshell, Book/Stand, Tent, Pad,
                            // with each name followed by a space. Example: Clamshell|Tablet gives
                            // "Clamshell Pad ". A non-null value with none of the four flags set
                            // stores an empty string.
                            string tempStr = string.Empty;
                            if ((settings.EnabledYogaMode & YogaModeType.Clamshell) != YogaModeType.None)
                            {
                                tempStr += "Clamshell ";
                            }

                            if ((settings.EnabledYogaMode & YogaModeType.Laptop) != YogaModeType.None)
                            {
                                // Bit 13 (value 8192) of the client's Capability chooses the label
                                // for the Laptop flag: "Book" when the bit is set, "Stand"
                                // otherwise.
                                int NotebookBit = 1 << 13;
                                if (((int)client.Capability & NotebookBit) != 0)
                                {
                                    tempStr += "Book ";
                                }
                                else
                                {
                                    tempStr += "Stand ";
                                }
                            }

                            if ((settings.EnabledYogaMode & YogaModeType.Tent) != YogaModeType.None)
                            {
                                tempStr += "Tent ";
                            }

                            if ((settings.EnabledYogaMode & YogaModeType.Tablet) != YogaModeType.None)
                            {
                                tempStr += "Pad ";
                            }

                            _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentMedia.YogaMode", tempStr);
                        }

                        // Holds extended capability keys, suffixed with "_Supported", alongside
                        // HPD status keys, so each feature's support flag and its current state
                        // can be read from one map.
                        var capabilitiesAndStatus = new Dictionary<string, string>();

                        // This query has its own try, so a failure here still lets the status
                        // query below run.
                        try
                        {
                            var request = new InternalRequest { Command = "Get-ExtendCapabilities", Payload = string.Empty };

                            var extCapResponse = client.HandleRequest(request.ToJson());

                            LogUtil.Logger.Info("ZeroTouch CommandGet_ExtendCapabilities " + request.ToJson() + " " + extCapResponse);

                            if (extCapResponse != null)
                            {
                                var extCapInternalResponse = Evritra.VantageService.Utilities.SerializeUtil.Serialization<InternalResponse>.FromJson(extCapResponse);

                                // The payload is expected to be a flat JSON object of string keys
                                // and string values.
                                var capabilities = JsonConvert.DeserializeObject<Dictionary<string, string>>(extCapInternalResponse.Payload);
                                foreach (var capability in capabilities)
                                {
                                    // Example: capability "Approach_WeakDevice_BatterySaver" is
                                    // stored as "Approach_WeakDevice_BatterySaver_Supported". A
                                    // repeated key makes Add throw, which the catch below logs,
                                    // keeping the entries added before it.
                                    capabilitiesAndStatus.Add(capability.Key + "_Supported", capability.Value);
                                }
                            }
                        }

                        catch (Exception ex)
                        {
                            LogUtil.Logger.Info("ZeroTouch CommandGet_ExtendCapabilities Exception: " + ex.Message);
                        }

                        // Status collection and the evaluation of the three monitor and battery
                        // settings share this try. An exception in either skips all three entries.
                        try
                        {
                            var request = new InternalRequest { Command = "Get-HPDStatus", Payload = string.Empty };

                            var deviceStatusResponse = client.HandleRequest(request.ToJson());

                            LogUtil.Logger.Info("ZeroTouch CommandGet_HPDStatus " + request.ToJson() + " " + deviceStatusResponse);

                            if (deviceStatusResponse != null)
                            {
                                var devStatusInternalResponse = Evritra.VantageService.Utilities.SerializeUtil.Serialization<InternalResponse>.FromJson(deviceStatusResponse);

                                var statusArray = JsonConvert.DeserializeObject<Dictionary<string, string>>(devStatusInternalResponse.Payload);
                                foreach (var status in statusArray)
                                {
                                    // Status keys are stored unchanged. A key equal to one already
                                    // in the map makes Add throw, and this block ends before any
                                    // of the three entries below are added.
                                    capabilitiesAndStatus.Add(status.Key, status.Value);
                                }
                            }

                            // The support flags default to false and the states default to null. A
                            // key missing from both queries therefore leaves its setting
                            // unrecorded.
                            var bExternalMonitorSupported = false;            
                            var bExternalMonitorWhenApproachSupported = false;
                            var bBatteryChargerModeWhenApproachSupported = false;
                            string lockWithExternalMonitor = null;
                            string loginWithExternalMonitor = null;
                            string loginWithBatterySaver = null;
                            foreach (var pair in capabilitiesAndStatus)
                            {
                                // Keys are compared ignoring case. Convert.ToInt32 means only a
                                // numeric value of 1 counts as supported or "On". A non-numeric
                                // value throws a FormatException, which the catch below handles.
                                if (String.Compare(pair.Key, "Leave_TurnOffDisplay_ExternalMonitor_Supported", true) == 0)
                                {
                                    bExternalMonitorSupported = (Convert.ToInt32(pair.Value) == 1);
                                }
                                else if (String.Compare(pair.Key, "Approach_WeakDevice_ExternalMonitor_Supported", true) == 0)
                                {
                                    bExternalMonitorWhenApproachSupported = (Convert.ToInt32(pair.Value) == 1);
                                }
                                else if (String.Compare(pair.Key, "Approach_WeakDevice_BatterySaver_Supported", true) == 0)
                                {
                                    bBatteryChargerModeWhenApproachSupported = (Convert.ToInt32(pair.Value) == 1);
                                }
                                else if (String.Compare(pair.Key, "Leave_TurnOffDisplay_ExternalMonitor", true) == 0)
                                {
                                    lockWithExternalMonitor = (Convert.ToInt32(pair.Value) == 1) ? "On" : "Off";
                                }
                                else if (String.Compare(pair.Key, "Approach_WeakDevice_ExternalMonitor", true) == 0)
                                {
                                    loginWithExternalMonitor = (Convert.ToInt32(pair.Value) == 1) ? "On" : "Off";
                                }
                                else if (String.Compare(pair.Key, "Approach_WeakDevice_BatterySaver", true) == 0)
                                {
                                    loginWithBatterySaver = (Convert.ToInt32(pair.Value) == 1) ? "On" : "Off";
                                }
                            }
                       

                            // Each state is written only when its support flag is set. If the
                            // status query lacked the matching key, the value added is null.
                            if (bExternalMonitorSupported)
                            {
                                _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentMedia.LockWithExternalMonitor", lockWithExternalMonitor);
                            }
                            if (bExternalMonitorWhenApproachSupported)
                            {
                                _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentMedia.LoginWithExternalMonitor", loginWithExternalMonitor);
                            }
                            if (bBatteryChargerModeWhenApproachSupported)
                            {
                                _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentMedia.LoginWithBatterySaver", loginWithBatterySaver);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogUtil.Logger.Info("ZeroTouch CommandGet_HPDStatus Exception: " + ex.Message);
                        }

                        LogUtil.Logger.Info("Zero Touch: metrics collect success");
                        // Reached only when Capacity was true. Returning here skips the RPC
                        // fallback.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception before the return above, from creating the client, reading
                // settings or adding entries, falls through to the fallback below.
                LogUtil.Logger.Info("ZeroTouch Exception: " + ex.Message);
            }
            // The fallback reads the same settings as numeric codes from the SmartSense contract
            // and maps them to the same keys and labels as the client path.
            try
            {
                Request request;
                request = new Request
                {
                    Contract = "SystemManagement.SmartSense",
                    Command = "Get-HPDSettings",
                    Payload = ""
                };
                var response = _rpcClient.MakeRequest(request.ToJson());
                LogUtil.Logger.Info("Response for [" + request.Contract + "]: [" + request.Command + "]" + Environment.NewLine +
                        "request:" + Environment.NewLine +
                        request.Payload +
                        "response:" + Environment.NewLine +
                        response +
                        Environment.NewLine);
                if (response != null)
                {
                    int errorCode = Serialization<Response>.FromJson(response)
                        .ErrorCode;
                    if (IsServiceRPCNotAavailable(errorCode))
                    {
                        // Unlike the other collectors, this one reports under the name
                        // "ZeroTouch".
                        UpdateCancelLabel(errorCode, "ZeroTouch");
                        return;
                    }
                    else
                    {
                        var resPayload = Serialization<Response>.FromJson(response)
                            .Payload;
                        if (resPayload != null)
                        {
                            SmartSenseSettingsResponse resResponse = JsonConvert.DeserializeObject<SmartSenseSettingsResponse>(resPayload);
                            if (resResponse != null && resResponse.SettingList != null)
                            {
                                int temp;
                                // Items are handled in list order. The Capability case can return
                                // partway through, and entries from items before it stay recorded.
                                foreach (var item in resResponse.SettingList)
                                {
                                    switch (item.Key)
                                    {
                                        case "Capability":
                                            temp = TryToInt32(item.Value);
                                            LogUtil.Logger.Info($"capability {temp}");
                                            // The device counts as supported when the number is
                                            // above 1 or the text is "true" in any case. Otherwise
                                            // the method stops processing later items. Example:
                                            // "1" returns here.
                                            if (temp > 1 || item.Value.ToLower() == "true")
                                            {
                                                LogUtil.Logger.Info("Zero Touch: Support Zero Touch By Addin Contract");
                                            }
                                            else
                                            {
                                                return;
                                            }

                                            break;
                                        case "Approach":
                                            temp = TryToInt32(item.Value);
                                            LogUtil.Logger.Info($"approach {temp}");
                                            // Values of 1 or below leave the entry out. Of larger
                                            // values, 3 and 5 map to "On" and every other value
                                            // maps to "Off". Example: 4 gives "Off".
                                            if (temp > 1)
                                            {
                                                AddItemForVanNBaiying("Features.HardwareSettings.SmartSettings.IntelligentSecurity.ZeroTouchLogin", temp == 3 || temp == 5 ? "On" : "Off");
                                            }
                                            break;
                                        case "ApproachDistance":
                                            // Takes the value modulo 16, minus one. Example: 18 %
                                            // 16 = 2, then 2 − 1 = 1, giving "Middle". A value of
                                            // 16 gives −1, and negative inputs stay negative under
                                            // C# %, so both are skipped. Any result of 2 or more
                                            // maps to "Far".
                                            temp = TryToInt32(item.Value) % 16 - 1;
                                            LogUtil.Logger.Info($"ApproachDistance {temp}");
                                            if (temp >= 0)
                                            {
                                                _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentSecurity.ApproachDistance", temp == 0 ? "Near" : temp == 1 ? "Middle" : "Far");
                                            }
                                            break;
                                        case "FacialFeatureRegistered":
                                            temp = TryToInt32(item.Value);
                                            LogUtil.Logger.Info($"FacialFeatureRegistered {temp}");
                                            // Unlike the other cases, this one always writes an
                                            // entry. It is "Off" when the parsed number is 1 or
                                            // the text is "false" in any case, and "On" for
                                            // everything else.
                                            _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentSecurity.FaceIdRegistered", temp != 1 && item.Value.ToLower() != "false" ? "On" : "Off");
                                            break;
                                        case "PresentLeave":
                                            temp = TryToInt32(item.Value);
                                            LogUtil.Logger.Info($"PresentLeave {temp}");
                                            // Uses the same code rule as Approach: above 1 is
                                            // recorded, and only 3 and 5 mean "On".
                                            if (temp > 1)
                                            {
                                                AddItemForVanNBaiying("Features.HardwareSettings.SmartSettings.IntelligentSecurity.ZeroTouchLock ", temp == 3 || temp == 5 ? "On" : "Off");
                                            }
                                            break;
                                        case "LeaveWait":
                                            // Uses the same modulo-16 scheme as ApproachDistance.
                                            // Example: 17 gives 0, "Fast"; 19 gives 2, "Slow".
                                            temp = TryToInt32(item.Value) % 16 - 1;
                                            LogUtil.Logger.Info($"LeaveWait {temp}");
                                            if (temp >= 0)
                                            {
                                                _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentSecurity.LeaveWait", temp == 0 ? "Fast" : temp == 1 ? "Medium" : "Slow");
                                            }
                                            break;
                                        case "LeaveDistance":
                                            // Same scheme again, with the Near/Middle/Far labels
                                            // that ApproachDistance uses.
                                            temp = TryToInt32(item.Value) % 16 - 1;
                                            LogUtil.Logger.Info($"LeaveDistance {temp}");
                                            if (temp >= 0)
                                            {
                                                _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentSecurity.LeaveDistanceThreshold", temp == 0 ? "Near" : temp == 1 ? "Middle" : "Far");
                                            }
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("ZeroTouch Exception: " + ex.Message);
            }
        }
        #endregion

        #region FlipToBoot


        /// <summary>
        /// Unlike the other collectors, this one does not log the request or response. Only success
        /// or an exception appears in the log.
        /// </summary>
        private static void FlipToBoot()
        {
            try
            {
                var request = new Request
                {
                    Contract = "SystemManagement.FlipToBoot",
                    Command = "Get-Capability",
                    Payload = ""
                };
                // Support starts false and is set only from a "Supported" item in the list below.
                bool Supported = false;
                var response = _rpcClient.MakeRequest(request.ToJson());
                if (response != null)
                {
                    int errorCode = Serialization<Response>.FromJson(response)
                        .ErrorCode;
                    if (IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, "FlipToBoot");
                        return;
                    }
                    else
                    {
                        var resPayload = Serialization<Response>.FromJson(response)
                            .Payload;
                        if (resPayload != null)
                        {
                            // The SettingList values are integers, compared directly with 1 below.
                            var FlipToBootResponse = Serialization<SettingList>.FromJson(resPayload);
                            var OutSetList = FlipToBootResponse.SettingListItem;

                            #region set list
                            // The result depends on order: CurrentMode is recorded only if a
                            // "Supported" item with Value 1 came earlier in the list. Example:
                            // [CurrentMode=1, Supported=1] records nothing.
                            for (int settingsCount = 0; settingsCount < OutSetList.Count; settingsCount++)
                            {
                                if (OutSetList[settingsCount].Key == "Supported")
                                {
                                    Supported = (OutSetList[settingsCount].Value == 1);
                                }
                                if (OutSetList[settingsCount].Key == "CurrentMode")
                                {
                                    if (Supported)
                                    {
                                        string flipToBootValue;
                                        flipToBootValue = GetIntValueState(OutSetList[settingsCount].Value, "On", "Off");
                                        AddItemForVanNBaiying("Features.HardwareSettings.Power.PowerSettings.FlipToBoot", flipToBootValue);
                                    }
                                }
                            }
                            #endregion
                            // This is logged even when no entry was added, for example when
                            // support was never reported.
                            LogUtil.Logger.Info("flip to boot: metrics collect success");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("FlipToBoot Exception: " + ex.Message);
            }
        }
        #endregion

        #region PrivacyProtection
        /// <summary>
        /// Reads all privacy-protection settings in one request and records six of them, but only
        /// when the service reports support.
        /// </summary>
        private static void PrivacyProtection()
        {
            try
            {
                var request = new Request
                {
                    Contract = "SystemManagement.PrivacyProtection",
                    Command = "Get-AllSettings",
                    Payload = ""
                };
                var response = _rpcClient.MakeRequest(request.ToJson());
                LogUtil.Logger.Info("Response for [" + request.Contract + "]: [" + request.Command + "]" + Environment.NewLine +
                        "request:" + Environment.NewLine +
                        request.Payload +
                        "response:" + Environment.NewLine +
                        response +
                        Environment.NewLine);
                if (response != null)
                {
                    int errorCode = Serialization<Response>.FromJson(response)
                        .ErrorCode;
                    if (IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, "PrivacyProtection");
                        return;
                    }
                    else
                    {
                        var resPayload = Serialization<Response>.FromJson(response)
                            .Payload;
                        if (resPayload != null)
                        {
                            PrivacyProtectionResponse resResponse = JsonConvert.DeserializeObject<PrivacyProtectionResponse>(resPayload);

                            if (resResponse != null && resResponse.SettingList != null)
                            {
                                // All values default to 0, so a missing key reads as 0. A missing
                                // PrivacyProtectionSupported therefore records nothing. If a key
                                // repeats, its last value wins.
                                int privacyProtectionSupported = 0;
                                int privacyProtectionStatus  = 0;
                                int antiPeepingStatus = 0;
                                int privacyAlertStatus = 0;
                                int screenBlurStatus = 0;
                                int privacyAlertSnooze = 0;
                                int privateLoginStatus = 0;
                                foreach (var list in resResponse.SettingList)
                                {
                                    switch (list.Key)
                                    {
                                        case "PrivacyProtectionSupported":
                                            privacyProtectionSupported = list.Value;
                                            break;
                                        case "PrivacyProtectionStatus":
                                            privacyProtectionStatus = list.Value;
                                            break;
                                        case "AntiPeepingStatus":
                                            antiPeepingStatus = list.Value;
                                            break;
                                        case "PrivacyAlertStatus":
                                            privacyAlertStatus = list.Value;
                                            break;
                                        case "ScreenBlurStatus":
                                            screenBlurStatus = list.Value;
                                            break;
                                        case "PrivacyAlertSnooze":
                                            privacyAlertSnooze = list.Value;
                                            break;
                                        case "PrivateLoginStatus":
                                            privateLoginStatus = list.Value;
                                            break;
                                    }
                                }
                                // Only an exact value of 1 enables recording. Any other value,
                                // including 2, skips all six entries.
                                if (privacyProtectionSupported == 1)
                                {
                                    // Two of the six keys go through AddItemForVanNBaiying, and
                                    // the rest go straight into _settingsDictionary.
                                    _settingsDictionary.Add("Features.HardwareSettings.PrivacyProtection.PrivacyProtectionStatus", GetIntValueState(privacyProtectionStatus, "On", "Off"));
                                    AddItemForVanNBaiying("Features.HardwareSettings.PrivacyProtection.AntiPeepingStatus", GetIntValueState(antiPeepingStatus, "On", "Off"));
                                    _settingsDictionary.Add("Features.HardwareSettings.PrivacyProtection.PrivacyAlertStatus", GetIntValueState(privacyAlertStatus, "On", "Off"));
                                    _settingsDictionary.Add("Features.HardwareSettings.PrivacyProtection.ScreenBlurStatus", GetIntValueState(screenBlurStatus, "On", "Off"));
                                    // The snooze setting is recorded as its raw number, for
                                    // example "0", rather than as an On/Off label.
                                    _settingsDictionary.Add("Features.HardwareSettings.PrivacyProtection.PrivacyAlertSnooze", privacyAlertSnooze.ToString());
                                    AddItemForVanNBaiying("Features.HardwareSettings.PrivacyProtection.PrivateLoginStatus", GetIntValueState(privateLoginStatus, "On", "Off"));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged at Info level. Entries added before the failure remain
                // recorded.
                LogUtil.Logger.Info("PrivacyProtection Exception: " + ex.Message);
            }
        }
        #endregion
    }
}
