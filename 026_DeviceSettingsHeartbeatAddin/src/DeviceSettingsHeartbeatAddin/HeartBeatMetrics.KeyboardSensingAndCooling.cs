/*
 * Gathers keyboard, smart-sensing, cooling, shock-protection and shell-version settings for
 * heartbeat reporting, each through its own private static method in this partial class. Every
 * method except IntelligentCoolingEx builds a Request, sends it through the shared _rpcClient,
 * logs the raw reply, checks the envelope's error code, and deserializes the payload with
 * Newtonsoft.Json into a response model whose entries become display strings. Results land in the
 * shared _settingsDictionary under dotted feature paths, except the shell version, which goes into
 * _baiyingSettingsDic. IntelligentCoolingEx reads the current user's registry instead of calling
 * the service. Each method catches every exception itself and only logs it, so no exception leaves
 * these methods, and entries added before a failure stay in the dictionary.
 */
using HeartbeatMetrics.Model.ThinkKBDManager;
using Evritra.Modern.Contracts.APS;
using Evritra.Modern.Contracts.Keyboard;
using Evritra.Modern.Contracts.SmartSense;
using GarneVel;
using GarneVel.PowerRpcClient;
using GarneVel.SmartSenseRpcClient;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows;
using static GarneVel.RpcClient;
using DeviceSettingsHeartbeatAddin.Model;
using HeartbeatMetrics.Model.DYTC;

namespace DeviceSettingsHeartbeatAddin
{
    public partial class HeartBeatMetrics
    {
        /// <summary>
        /// Records the keyboard top-row mode by asking the keyboard contract for its prime-key
        /// setting and storing that setting's value verbatim. The entry is added only when the
        /// reply holds an item whose key is the prime key and whose own errorCode is 0. Any other
        /// outcome, including a null reply, leaves the dictionary untouched.
        /// </summary>
        private static void IdeaKeyboardTopRow()
        {
            try
            {
                Request request = new()
                {
                    Contract = KeyboardContractConstants.Get.ContractName,
                    Command = KeyboardContractConstants.Get.CommandNameGetPrimeKey,
                    Payload = ""
                };
                // MakeRequest takes the serialized request and returns the service's JSON reply as
                // a string; the null check below covers the case where no reply comes back.
                string returnJson = _rpcClient.MakeRequest(request.ToJson());
                // The request payload and raw reply are logged before any parsing, so the log
                // shows what the service sent even when a later step fails; a null reply is
                // concatenated as empty text.
                LogUtil.Logger.Info($"Response for [{request.Contract}]: [{request.Command}]" + Environment.NewLine
                    + "request:" + Environment.NewLine + request.Payload  + "response:" + Environment.NewLine + returnJson + Environment.NewLine);

                if (null != returnJson)
                {
                    // ErrorCode comes from the outer response envelope, separate from the per-item
                    // errorCode checked further down.
                    int errorCode = Serialization<Response>.FromJson(returnJson).ErrorCode;
                    // A code that marks the service as unreachable is passed with this method's
                    // name to UpdateCancelLabel, and the method returns before any payload is
                    // read.
                    if (IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, nameof(IdeaKeyboardTopRow));
                        return;
                    }

                    // The envelope is parsed a second time to read its payload, which is itself a
                    // JSON string that is deserialized into the keyboard model below.
                    string payload = Serialization<Response>.FromJson(returnJson).Payload;
                    if (null != payload)
                    {
                        KeyboardSettingsResponse settings = JsonConvert.DeserializeObject<KeyboardSettingsResponse>(payload);
                        // Each level of the nested list is checked because a partial or empty
                        // payload can deserialize to an object whose members are null.
                        if ((null != settings) && (null != settings.List) && (null != settings.List.Items))
                        {
                            // FirstOrDefault takes the first prime-key item if the key appears
                            // more than once, and yields null when it is absent.
                            Evritra.Modern.Contracts.Keyboard.Setting isPrimeKeyExist = settings.List.Items.FirstOrDefault(i => i.key == KeyboardContractConstants.Get.ValuePrimeKey);
                            // The item's own errorCode must be 0 as well as the envelope's; an
                            // item reporting any other code is not recorded.
                            if (isPrimeKeyExist is not null && isPrimeKeyExist.errorCode == 0)
                            {
                                _settingsDictionary.Add("Features.HardwareSettings.Input.KeyboardTopRow.Mode", isPrimeKeyExist.value);
                            }
                            // This line is logged whenever the list parsed, whether or not the
                            // prime-key entry was recorded.
                            LogUtil.Logger.Info("PrimeKey: Deserialize success");
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, at Info level; the exception goes no further, so
                // callers see no failure.
                LogUtil.Logger.Info("IdeaKeyboardTopRow Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Records up to four keyboard-manager settings and, when supported, the user-defined-key
        /// mapping, using two calls in a fixed order. The capabilities call runs first and sets the
        /// five isExist flags; the settings call then records a value only when its flag is true.
        /// If the first call yields nothing usable, every flag stays false and the second call
        /// still runs but records nothing.
        /// </summary>
        private static void ThinkKBDManagerFunction()
        {
            try
            {
                // These flags carry the result of the first call into the second; they default to
                // false, which suppresses the matching entries.
                bool isExistPrimaryFunction = false;
                bool isExistUserDefinedKey = false;
                bool isExistStickyKey = false;
                bool isExistFnLock = false;
                bool isExistFnCtrlSwap = false;

                // get capabilities
                {
                    Request request = new()
                    {
                        Contract = KBDManagerContractConstants.Get.ContractName,
                        Command = KBDManagerContractConstants.Get.CommandNameGetCapabilities,
                        Payload = ""
                    };
                    string returnJson = _rpcClient.MakeRequest(request.ToJson());
                    LogUtil.Logger.Info($"Response for [{request.Contract}]: [{request.Command}]" + Environment.NewLine
                        + "request:" + Environment.NewLine + request.Payload + "response:" + Environment.NewLine + returnJson + Environment.NewLine);

                    if (null != returnJson)
                    {
                        int errorCode = Serialization<Response>.FromJson(returnJson).ErrorCode;
                        if (IsServiceRPCNotAavailable(errorCode))
                        {
                            UpdateCancelLabel(errorCode, nameof(ThinkKBDManagerFunction));
                            // Returning here skips the settings call as well, so an unreachable
                            // service records nothing for this method.
                            return;
                        }

                        string payload = Serialization<Response>.FromJson(returnJson).Payload;
                        if (null != payload)
                        {
                            // The fully qualified name selects the keyboard-manager model rather
                            // than the SmartSense CapabilityResponse used by IntelligentCooling,
                            // since both namespaces are imported.
                            HeartbeatMetrics.Model.ThinkKBDManager.CapabilityResponse capabilities = JsonConvert.DeserializeObject<HeartbeatMetrics.Model.ThinkKBDManager.CapabilityResponse>(payload);
                            if ((null != capabilities) && (null != capabilities.List) && (null != capabilities.List.Items))
                            {
                                // ThinkKBDManager_ExistItem is given the whole capability list and
                                // one key per call; note that the sticky-key flag is tested with
                                // the FnStickKey constant.
                                isExistPrimaryFunction = ThinkKBDManager_ExistItem(capabilities.List.Items, KBDManagerContractConstants.Get.PrimaryFunction);
                                isExistUserDefinedKey = ThinkKBDManager_ExistItem(capabilities.List.Items, KBDManagerContractConstants.Get.UserDefinedKey);
                                isExistStickyKey = ThinkKBDManager_ExistItem(capabilities.List.Items, KBDManagerContractConstants.Get.FnStickKey);
                                isExistFnLock = ThinkKBDManager_ExistItem(capabilities.List.Items, KBDManagerContractConstants.Get.FnLock);
                                isExistFnCtrlSwap = ThinkKBDManager_ExistItem(capabilities.List.Items, KBDManagerContractConstants.Get.FnCtrlSwap);
                            }
                        }
                    }
                }

                // get settings
                {
                    Request request = new()
                    {
                        Contract = KBDManagerContractConstants.Get.ContractName,
                        Command = KBDManagerContractConstants.Get.CommandNameGetKBDManagerSettings,
                        Payload = ""
                    };
                    // Same request shape as the capabilities call, with the settings command; an
                    // unreachable service here also ends the method before anything is recorded.
                    string returnJson = _rpcClient.MakeRequest(request.ToJson());
                    LogUtil.Logger.Info($"Response for [{request.Contract}]: [{request.Command}]" + Environment.NewLine
                        + "request:" + Environment.NewLine + request.Payload + "response:" + Environment.NewLine + returnJson + Environment.NewLine);

                    if (null != returnJson)
                    {
                        int errorCode = Serialization<Response>.FromJson(returnJson).ErrorCode;
                        if (IsServiceRPCNotAavailable(errorCode))
                        {
                            UpdateCancelLabel(errorCode, nameof(ThinkKBDManagerFunction));
                            return;
                        }

                        string payload = Serialization<Response>.FromJson(returnJson).Payload;
                        if (null != payload)
                        {
                            // SettingsResponse carries two lists: List for plain key/value
                            // settings and UDKTypeList for the user-defined-key types, which are
                            // handled in separate blocks below.
                            SettingsResponse settings = JsonConvert.DeserializeObject<SettingsResponse>(payload);
                            if ((null != settings) && (null != settings.List) && (null != settings.List.Items))
                            {
                                // Items are matched against four keys with exact comparison; items
                                // with any other key are ignored, and the UserDefinedKey
                                // capability instead gates the separate block further down.
                                foreach (HeartbeatMetrics.Model.ThinkKBDManager.Setting item in settings.List.Items)
                                {
                                    if (item.key == KBDManagerContractConstants.Get.PrimaryFunction)
                                    {
                                        if (isExistPrimaryFunction)
                                        {
                                            // Only a value equal to the Select constant maps to
                                            // F1F12Function; every other value, including an empty
                                            // one, maps to IconFunction.
                                            _settingsDictionary.Add("Features.HardwareSettings.Input.KeyboardTopRow.PrimaryFunctionStatus",
                                                (item.value.Equals(KBDManagerContractConstants.Get.Select) ? "F1F12Function" : "IconFunction"));
                                        }
                                    }
                                    else if (item.key == KBDManagerContractConstants.Get.FnStickKey)
                                    {
                                        if (isExistStickyKey)
                                        {
                                            // The raw value is passed in both leading positions
                                            // and GetStateValue turns it into On or Off; every
                                            // GetStateValue call in this file uses this same
                                            // shape.
                                            string stickyState = GetStateValue(item.value, item.value, "On", "Off");
                                            _settingsDictionary.Add("Features.HardwareSettings.Input.KeyboardTopRow.StickyStatus", stickyState);
                                        }
                                    }
                                    else if (item.key == KBDManagerContractConstants.Get.FnLock)
                                    {
                                        if (isExistFnLock)
                                        {
                                            string fnLockState = GetStateValue(item.value, item.value, "On", "Off");
                                            _settingsDictionary.Add("Features.HardwareSettings.Input.FnLock.Mode", fnLockState);
                                        }
                                    }
                                    else if (item.key == KBDManagerContractConstants.Get.FnCtrlSwap)
                                    {
                                        if (isExistFnCtrlSwap)
                                        {
                                            string fnCtrlKeySwapState = GetStateValue(item.value, item.value, "On", "Off");
                                            _settingsDictionary.Add("Features.HardwareSettings.Input.FnKeyAndCtrlKeySwap.FnCtrlKeySwapStatus", fnCtrlKeySwapState);
                                        }
                                    }
                                }
                                LogUtil.Logger.Info("ThinkKBDManager: Deserialize success");
                            }

                            // left side udk support
                            if ((null != settings) && (null != settings.UDKTypeList) && (null != settings.UDKTypeList.Items) && isExistUserDefinedKey)
                            {
                                // One slot per modifier; a slot stays NONE unless some UDK type
                                // entry assigns it, and when two entries resolve to the same type
                                // the later one wins.
                                UserDefinedKeyOptionEnum udkDefault = UserDefinedKeyOptionEnum.NONE;
                                UserDefinedKeyOptionEnum udkAdvancedCtrl = UserDefinedKeyOptionEnum.NONE;
                                UserDefinedKeyOptionEnum udkAdvancedShift = UserDefinedKeyOptionEnum.NONE;
                                UserDefinedKeyOptionEnum udkAdvancedAlt = UserDefinedKeyOptionEnum.NONE;

                                // Each UDK type entry is reduced to a type number and an action
                                // number, then the action is stored in the slot for that type.
                                foreach (UDKType type in settings.UDKTypeList.Items)
                                {
                                    // An entry with no type key counts as the plain user-defined
                                    // key, and one with no action key counts as NONE.
                                    UserDefinedKeyTypeEnum typeEmunValue = UserDefinedKeyTypeEnum.USER_DEFINED_KEY;
                                    UserDefinedKeyOptionEnum actionEmunValue = UserDefinedKeyOptionEnum.NONE;

                                    // the item UDKSettingsList[0] contains the settings
                                    if ((type.UDKSettingsList.Count != 0) && (type.UDKSettingsList[0].Items != null))
                                    {
                                        foreach (HeartbeatMetrics.Model.ThinkKBDManager.Setting item in type.UDKSettingsList[0].Items)
                                        {
                                            if (item.key == KBDManagerContractConstants.Get.UserDefinedKeyType)
                                            {
                                                int typeResult = 0;    // default is 0
                                                // TryParse leaves typeResult at 0 on failure, so
                                                // non-numeric text becomes the enum member whose
                                                // value is 0. The cast does not check the range: a
                                                // number with no matching member passes through and
                                                // then matches none of the four branches below,
                                                // leaving every slot as it was.
                                                int.TryParse(item.value, out typeResult);
                                                typeEmunValue = (UserDefinedKeyTypeEnum)typeResult;
                                            }
                                            if (item.key == KBDManagerContractConstants.Get.UserDefinedKeyActionType)
                                            {
                                                int actionResult = 0;    // default is 0
                                                int.TryParse(item.value, out actionResult);
                                                // The action number is cast the same unchecked way;
                                                // an undefined number is kept and later printed as
                                                // its digits by ToString.
                                                actionEmunValue = (UserDefinedKeyOptionEnum)actionResult;
                                            }
                                        }
                                    }

                                    // Types outside these four branches leave all slots unchanged.
                                    if (typeEmunValue == UserDefinedKeyTypeEnum.USER_DEFINED_KEY)
                                    {
                                        udkDefault = actionEmunValue;
                                    }
                                    else if (typeEmunValue == UserDefinedKeyTypeEnum.USER_DEFINED_KEY_CTRL)
                                    {
                                        udkAdvancedCtrl = actionEmunValue;
                                    }
                                    else if (typeEmunValue == UserDefinedKeyTypeEnum.USER_DEFINED_KEY_SHIFT)
                                    {
                                        udkAdvancedShift = actionEmunValue;
                                    }
                                    else if (typeEmunValue == UserDefinedKeyTypeEnum.USER_DEFINED_KEY_ALT)
                                    {
                                        udkAdvancedAlt = actionEmunValue;
                                    }
                                }

                                // All four entries are written together whenever this block runs,
                                // each as the enum member's name, so an unassigned slot is
                                // reported as NONE.
                                _settingsDictionary.Add("Features.HardwareSettings.Input.KeyboardUserDefinedKey.DefaultUDK", udkDefault.ToString());
                                _settingsDictionary.Add("Features.HardwareSettings.Input.KeyboardUserDefinedKey.AdvancedUDK.CTRL", udkAdvancedCtrl.ToString());
                                _settingsDictionary.Add("Features.HardwareSettings.Input.KeyboardUserDefinedKey.AdvancedUDK.SHIFT", udkAdvancedShift.ToString());
                                _settingsDictionary.Add("Features.HardwareSettings.Input.KeyboardUserDefinedKey.AdvancedUDK.ALT", udkAdvancedAlt.ToString());
                                // This repeats the success text logged for the plain list above,
                                // so two such lines mean both parts parsed.
                                LogUtil.Logger.Info("ThinkKBDManager: Deserialize success");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("ThinkKBDManagerFunction Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Records the intelligent-sensing walking and browsing toggles and the browsing dim time
        /// from one SmartSense settings call. Only the three recognised keys are stored; other
        /// entries in SettingList are ignored.
        /// </summary>
        private static void IntelligentSensing()
        {
            try
            {
                Request request = new()
                {
                    Contract = SmartSenseContractConstants.Get.ContractName,
                    Command = SmartSenseContractConstants.Get.CommandNameGetSmartSenseSetting,
                    Payload = ""
                };
                string returnJson = _rpcClient.MakeRequest(request.ToJson());
                LogUtil.Logger.Info($"Response for [{request.Contract}]: [{request.Command}]" + Environment.NewLine
                    + "request:" + Environment.NewLine + request.Payload + "response:" + Environment.NewLine + returnJson + Environment.NewLine);

                if (null != returnJson)
                {
                    int errorCode = Serialization<Response>.FromJson(returnJson).ErrorCode;
                    if (IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, nameof(IntelligentSensing));
                        return;
                    }

                    string payload = Serialization<Response>.FromJson(returnJson).Payload;
                    if (null != payload)
                    {
                        SmartSenseSettingsResponse settings = JsonConvert.DeserializeObject<SmartSenseSettingsResponse>(payload);
                        // This response exposes SettingList directly as key/value items, so a
                        // single null check on the list is enough before iterating.
                        if ((null != settings) && (null != settings.SettingList))
                        {
                            foreach (var item in settings.SettingList)
                            {
                                // Keys are compared with the string equality operator, which is
                                // exact and case-sensitive.
                                if (item.Key == SmartSenseContractConstants.Get.szWalkingMode)
                                {
                                    string enableToggleButtonText = GetStateValue(item.Value, item.Value, "On", "Off");
                                    _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentSensing.AutoTurnOffDisplayWhenFacedownWalkingToggleButton", enableToggleButtonText);
                                }
                                else if (item.Key == SmartSenseContractConstants.Get.szBrowsingMode)
                                {
                                    string enableToggleButtonText = GetStateValue(item.Value, item.Value, "On", "Off");
                                    _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentSensing.KeepDisplayOnLongerWhenReadingBrowsingToggleButton", enableToggleButtonText);
                                }
                                else if (item.Key == SmartSenseContractConstants.Get.szBrowsingModeTime)
                                {
                                    // The dim time is stored exactly as the service sends it, with
                                    // no unit appended, unlike the APS durations further down.
                                    _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentSensing.MinsBeforeDisplayDimWhenBrowsingSliderBar", item.Value);
                                }
                            }
                            LogUtil.Logger.Info("Intelligent sensing: Deserialize success");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("IntelligentSensing Exception: " + ex.Message);
            }
        }


        /// <summary>
        /// Reads the SmartSense cooling capabilities and then the cooling settings through two
        /// calls to the same contract, recording the auto toggle and the MMC mode. The capability
        /// values are parsed into locals with TryParse; the settings call is made regardless of
        /// what they hold, and an unreachable service in either call ends the method.
        /// </summary>
        private static void IntelligentCooling()
        {
            try
            {
                // Defaults that stand when a capability key is missing or its text does not parse:
                // version 0 and every flag false.
                short dytcVersion = 0;
                bool pmDrvInstalled = false;
                bool emDrvInstalled = false;
                bool itsSvcRunning = false;
                bool cql = false;
                bool tio = false;
                bool fhp = false;
                bool mmcCool = false;
                bool mmcOptimized = false;
                bool mmcPerformance = false;

                // get capabilities
                {
                    Request request = new()
                    {
                        Contract = SmartSenseContractConstants.Get.ContractName,
                        Command = SmartSenseContractConstants.Get.CommnadGetCapabilityes,
                        Payload = ""
                    };
                    string returnJson = _rpcClient.MakeRequest(request.ToJson());
                    LogUtil.Logger.Info($"Response for [{request.Contract}]: [{request.Command}]" + Environment.NewLine
                        + "request:" + Environment.NewLine + request.Payload + "response:" + Environment.NewLine + returnJson + Environment.NewLine);

                    if (null != returnJson)
                    {
                        int errorCode = Serialization<Response>.FromJson(returnJson).ErrorCode;
                        if (IsServiceRPCNotAavailable(errorCode))
                        {
                            UpdateCancelLabel(errorCode, nameof(IntelligentCooling));
                            // Returning here also skips the settings call below, so nothing is
                            // recorded for cooling.
                            return;
                        }

                        string payload = Serialization<Response>.FromJson(returnJson).Payload;
                        if (null != payload)
                        {
                            Evritra.Modern.Contracts.SmartSense.CapabilityResponse capabilities = JsonConvert.DeserializeObject<Evritra.Modern.Contracts.SmartSense.CapabilityResponse>(payload);
                            if ((null != capabilities) && (null != capabilities.CapabilityList))
                            {
                                foreach (var item in  capabilities.CapabilityList)
                                {
                                    // This test stands apart from the else-if chain below; because
                                    // the keys differ, each item still matches at most one branch.
                                    if (item.Key == "DYTCVersion")
                                    {
                                        // short.TryParse leaves 0 on failure, and a number above
                                        // 32767 fails to parse rather than wrapping.
                                        _ = short.TryParse(item.Value, out dytcVersion);
                                    }

                                    if (item.Key == "PMDrvInstalled")
                                    {
                                        // bool.TryParse accepts True or False in any letter case,
                                        // ignoring surrounding whitespace; anything else, such as
                                        // 1, leaves the flag false.
                                        _ = bool.TryParse(item.Value, out pmDrvInstalled);
                                    }
                                    else if (item.Key == "EMDrvInstalled")
                                    {
                                        _ = bool.TryParse(item.Value, out emDrvInstalled);
                                    }
                                    else if (item.Key == "ITSSvcRunning")
                                    {
                                        _ = bool.TryParse(item.Value, out itsSvcRunning);
                                    }
                                    else if (item.Key == "CQL")
                                    {
                                        _ = bool.TryParse(item.Value, out cql);
                                    }
                                    else if (item.Key == "TIO")
                                    {
                                        _ = bool.TryParse(item.Value, out tio);
                                    }
                                    else if (item.Key == "FHP")
                                    {
                                        _ = bool.TryParse(item.Value, out fhp);
                                    }
                                    else if (item.Key == "MMCCool")
                                    {
                                        _ = bool.TryParse(item.Value, out mmcCool);
                                    }
                                    else if (item.Key == "MMCOptimized")
                                    {
                                        _ = bool.TryParse(item.Value, out mmcOptimized);
                                    }
                                    else if (item.Key == "MMCPerformance")
                                    {
                                        _ = bool.TryParse(item.Value, out mmcPerformance);
                                    }
                                }
                                LogUtil.Logger.Info("intelligent cooling: Deserialize success");
                            }
                        }
                    }
                }

                {
                    // This command text is written inline rather than taken from the contract
                    // constants used elsewhere.
                    Request request = new()
                    {
                        Contract = SmartSenseContractConstants.Get.ContractName,
                        Command = "Get-IntelligentCoolingSetting",
                        Payload = ""
                    };
                    string returnJson = _rpcClient.MakeRequest(request.ToJson());
                    LogUtil.Logger.Info($"Response for [{request.Contract}]: [{request.Command}]" + Environment.NewLine
                        + "request:" + Environment.NewLine + request.Payload + "response:" + Environment.NewLine + returnJson + Environment.NewLine);

                    if (null != returnJson)
                    {
                        int errorCode = Serialization<Response>.FromJson(returnJson).ErrorCode;
                        if (IsServiceRPCNotAavailable(errorCode))
                        {
                            UpdateCancelLabel(errorCode, nameof(IntelligentCooling));
                            return;
                        }

                        string payload = Serialization<Response>.FromJson(returnJson).Payload;
                        if (null != payload)
                        {
                            // The cooling settings reuse the SmartSenseSettingsResponse model from
                            // IntelligentSensing.
                            SmartSenseSettingsResponse settings = JsonConvert.DeserializeObject<SmartSenseSettingsResponse>(payload);
                            if ((null != settings) && (null != settings.SettingList))
                            {
                                foreach (var item in settings.SettingList)
                                {
                                    // Auto holds the cooling toggle; MMC holds the selected mode.
                                    if (item.Key == "Auto")
                                    {
                                        string enableToggleButtonText = GetStateValue(item.Value, item.Value, "On", "Off");
                                        _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentCooling.EnableToggleButton", enableToggleButtonText);
                                    }
                                    else if (item.Key == "MMC")
                                    {
                                        // 'Error' and 'NoCapability' output only, won't add this key in dictionary
                                        if (!EqualCultureIgnoreCase(item.Value, "Error") && !EqualCultureIgnoreCase(item.Value, "NoCapability")){
                                            // Any other MMC value is recorded exactly as the
                                            // service sends it; the two excluded words are
                                            // compared ignoring case.
                                            _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentCooling.OptimizeMode", item.Value);
                                        }
                                    }
                                }

                                // The capabilities block logs the same text, so two such lines
                                // mean both calls parsed.
                                LogUtil.Logger.Info("intelligent cooling: Deserialize success");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("IntelligentCooling Exception: " + ex.Message);
            }
        }


        /// <summary>
        /// Records DYTC details from the current user's BatteryGauge registry key instead of the
        /// service. Nothing is recorded when IsNewWindowsOS reports true, when the key is missing,
        /// when the ThinkITSSupport value is below 0x5000, or when GetDYTCVersionString yields
        /// blank text. Otherwise the version is added, and each of the three optional values found
        /// adds its own entry.
        /// </summary>
        private static void IntelligentCoolingEx()
        {
            try
            {
                if (IsNewWindowsOS())
                {
                    // return directly since we're not support DYTC and itsSmartFan in new windows OS
                    return;
                }

                // Registry.CurrentUser is the HKEY_CURRENT_USER root, so the values read are those
                // of the signed-in user.
                RegistryKey registryCurrentUser = Registry.CurrentUser;
                // OpenSubKey returns null when the key does not exist, which skips straight to
                // closing the root handle; with no writable flag the key is opened read-only.
                RegistryKey registryKeyBatteryGauge = registryCurrentUser.OpenSubKey(@"Software\Evritra\BatteryGauge");
                if (registryKeyBatteryGauge is not null)
                {
                    // A missing ThinkITSSupport value leaves its at 0, which fails the threshold
                    // below.
                    ulong its = 0;
                    object valueITSSupport = registryKeyBatteryGauge.GetValue("ThinkITSSupport");
                    if (valueITSSupport is not null)
                    {
                        // The value is converted through its text form, so a DWORD, a QWORD or a
                        // numeric string all work; a negative number or non-numeric text throws
                        // and ends in the catch.
                        its = Convert.ToUInt64(valueITSSupport.ToString());
                    }
                    string dytcVersion = GetDYTCVersionString(its);
                    // Both conditions must hold: for example, its = 0x4FFF records nothing, while
                    // its = 0x5000 records the version and reads the optional values only if
                    // GetDYTCVersionString returned non-blank text for it.
                    if (its >= 0x5000 && !string.IsNullOrWhiteSpace(dytcVersion))
                    {
                        _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentCooling.DYTC.Version", dytcVersion);

                        // The three optional values below are read only after the version entry is
                        // added, and each is skipped on its own when absent.
                        object valueITSEnableAutoMode = registryKeyBatteryGauge.GetValue("ThinkITSEnableAutoMode");
                        if (valueITSEnableAutoMode is not null)
                        {
                            ulong dyEnableAutoMode = Convert.ToUInt64(valueITSEnableAutoMode.ToString());
                            // Three-way mapping: 0 gives NotSupport, 1 gives Off, and any larger
                            // number, such as 2, gives On.
                            string dyEnableAutoModeString = dyEnableAutoMode == 0 ? "NotSupport" : 1 == dyEnableAutoMode ? "Off" : "On";
                            _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentCooling.DYTC.EnableAutoMode", dyEnableAutoModeString);
                        }

                        object valueITSSupportWorkStation = registryKeyBatteryGauge.GetValue("ThinkITSSupportWorkStation");
                        if (valueITSSupportWorkStation is not null)
                        {
                            ulong dySupportWorkStation = Convert.ToUInt64(valueITSSupportWorkStation.ToString());
                            // Same pattern: 0 gives Unknown_OldDriver, 1 gives No, and any larger
                            // number gives Yes.
                            string dySupportWorkStationString = dySupportWorkStation == 0 ? "Unknown_OldDriver" : 1 == dySupportWorkStation ? "No" : "Yes";
                            _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentCooling.DYTC.IsMobileWorkStation", dySupportWorkStationString);
                        }

                        object valueITSMetricsText = registryKeyBatteryGauge.GetValue("ThinkITSMetricsText");
                        if (valueITSMetricsText is not null)
                        {
                            // The metrics text is stored as found, whatever its registry value
                            // type.
                            string dyCurrentSetting = valueITSMetricsText.ToString();
                            _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.IntelligentCooling.DYTC.CurrentSetting", dyCurrentSetting);
                        }
                    }
                    // The subkey is closed before the root handle below.
                    registryKeyBatteryGauge.Close();
                }

                registryCurrentUser.Close();
            }
            catch (Exception ex)
            {
                // Registry access errors and conversion failures both end here, and entries added
                // before the failure stay in the dictionary.
                LogUtil.Logger.Info("IntelligentCoolingEx Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Records the APS shock-protection settings from one call: toggles go through
        /// GetStateValue, the sensitivity level is mapped to a word, and the two durations get a
        /// unit suffix. Keys outside the handled set, and the sensitivity range, add nothing.
        /// </summary>
        private static void ActiveProtectionSystem()
        {
            try
            {
                Request request = new()
                {
                    Contract = APSContractConstants.Get.ContractName,
                    Command = APSContractConstants.Get.CommandNameGetAPSSettings,
                    Payload = ""
                };
                string returnJson = _rpcClient.MakeRequest(request.ToJson());
                LogUtil.Logger.Info("Response for [" + request.Contract + "]: [" + request.Command + "]" + Environment.NewLine
                    + "request:" + Environment.NewLine + request.Payload + "response:" + Environment.NewLine + returnJson + Environment.NewLine);

                if (null != returnJson)
                {
                    int errorCode = Serialization<Response>.FromJson(returnJson).ErrorCode;
                    if (IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, nameof(ActiveProtectionSystem));
                        return;
                    }

                    string payload = Serialization<Response>.FromJson(returnJson).Payload;
                    if (null != payload)
                    {
                        APSSettingsResponse settings = JsonConvert.DeserializeObject<APSSettingsResponse>(payload);
                        if ((null != settings) && (null != settings.SettingList))
                        {
                            foreach (var item in settings.SettingList)
                            {
                                if (item.Key == APSContractConstants.Get.szIsAPSEnabled)
                                {
                                    string enableToggleButtonText = GetStateValue(item.Value, item.Value, "On", "Off");
                                    _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.ActiveProtectionSystem.EnableToggleButton", enableToggleButtonText);
                                }
                                else if (item.Key == APSContractConstants.Get.szSensitivitySetting)
                                {
                                    // Empty marks "no match"; only 0, 1 and 2 replace it, so any
                                    // other number, or non-numeric text, records nothing.
                                    string sensitivityStatus = String.Empty;
                                    int tempValue = 0;
                                    if (Int32.TryParse(item.Value, out tempValue))
                                    {
                                        // The mapping is 0 to High, 1 to Middle and 2 to Low.
                                        if (tempValue == 0)
                                        {
                                            sensitivityStatus = "High";
                                        }
                                        else if (tempValue == 1)
                                        {
                                            sensitivityStatus = "Middle";
                                        }
                                        else if (tempValue == 2)
                                        {
                                            sensitivityStatus = "Low";
                                        }

                                        if (sensitivityStatus != String.Empty)
                                        {
                                            _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.ActiveProtectionSystem.ShockDetectionSensitivitySliderBar", sensitivityStatus);
                                        }
                                    }

                                }
                                else if (item.Key == APSContractConstants.Get.szSensitivityRange)
                                {
                                    // the sensitivity range is not reported
                                }
                                else if (item.Key == APSContractConstants.Get.szAutoDisable)
                                {
                                    string enableToggleButtonText = GetStateValue(item.Value, item.Value, "On", "Off");
                                    _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.ActiveProtectionSystem.IgnoreFrequentRepetitiveShocksToggleButton", enableToggleButtonText);
                                }
                                else if (item.Key == APSContractConstants.Get.szSnoozeSetting)
                                {
                                    string enableToggleButtonText = GetStateValue(item.Value, item.Value, "On", "Off");
                                    _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.ActiveProtectionSystem.ManuallySuspendAPSToggleButton", enableToggleButtonText);
                                }
                                else if (item.Key == APSContractConstants.Get.szSnoozeTime)
                                {
                                    // The value is appended with min as sent, so 5 becomes 5min;
                                    // it is not checked to be numeric.
                                    _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.ActiveProtectionSystem.ManuallySuspendDurationComboBox", (item.Value + "min"));
                                }
                                else if (item.Key == APSContractConstants.Get.szPenSetting)
                                {
                                    string enableToggleButtonText = GetStateValue(item.Value, item.Value, "On", "Off");
                                    _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.ActiveProtectionSystem.SuspendWhenPenInputToggleButton", enableToggleButtonText);
                                }
                                else if (item.Key == APSContractConstants.Get.szPenDelayTime)
                                {
                                    // The suffix here is s, so 10 becomes 10s; as above, the value
                                    // is not checked to be numeric.
                                    _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.ActiveProtectionSystem.MinsBeforeEnableAPSWhenPenOutRangeComboBox", (item.Value + "s"));
                                }
                                else if (item.Key == APSContractConstants.Get.szTouchSetting)
                                {
                                    string enableToggleButtonText = GetStateValue(item.Value, item.Value, "On", "Off");
                                    _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.ActiveProtectionSystem.TouchInputEnableToggleButton", enableToggleButtonText);
                                }
                                else if (item.Key == APSContractConstants.Get.szPSensorSetting)
                                {
                                    string enableToggleButtonText = GetStateValue(item.Value, item.Value, "On", "Off");
                                    _settingsDictionary.Add("Features.HardwareSettings.SmartSettings.ActiveProtectionSystem.HandSensingOnEdgesToggleButton", enableToggleButtonText);
                                }
                            }
                            LogUtil.Logger.Info("APS: Deserialize success");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // As in the other methods, only the message is logged, and entries added before
                // the failure remain.
                LogUtil.Logger.Info("ActiveProtectionSystem Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the calc command to the Utilities.DeviceFilter contract with a fixed payload and
        /// stores the returned text under the shell-version key of _baiyingSettingsDic, not
        /// _settingsDictionary. It uses early returns instead of nested checks, and a repeated call
        /// overwrites the previous version instead of adding a second entry.
        /// </summary>
        private static void GetBaiyingShellVersion()
        {
            try
            {
                // This is the only request in this file with a non-empty payload: a fixed JSON
                // object with a single InstalledAppVersion field.
                Request request = new()
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = "{\"InstalledAppVersion\": \"ElbeVo\"}",
                };

                string returnJson = _rpcClient.MakeRequest(request.ToJson());
                LogUtil.Logger.Info("Response for [" + request.Contract + "]: [" + request.Command + "]" + Environment.NewLine
                    + "request:" + Environment.NewLine + request.Payload + "response:" + Environment.NewLine + returnJson + Environment.NewLine);

                // A null reply ends the method silently, without calling UpdateCancelLabel.
                if (null == returnJson)
                {
                    return;
                }

                int errorCode = Serialization<Response>.FromJson(returnJson).ErrorCode;
                if (IsServiceRPCNotAavailable(errorCode))
                {
                    UpdateCancelLabel(errorCode, nameof(GetBaiyingShellVersion));
                    return;
                }

                string payload = Serialization<Response>.FromJson(returnJson).Payload;
                if (null == payload)
                {
                    return;
                }

                BaiyingShellVersionResponse baiyingShellVersionResponse = JsonConvert.DeserializeObject<BaiyingShellVersionResponse>(payload);
                // Result is read with an as-string cast, so a null response, a missing Result, or
                // a Result that is not a string all give null, and nothing is recorded.
                string baiyingShellVersion = baiyingShellVersionResponse?.Result as string;
                if (!string.IsNullOrEmpty(baiyingShellVersion))
                {
                    // Checking ContainsKey first lets a repeated call replace the stored version
                    // rather than adding the key again.
                    if (!_baiyingSettingsDic.ContainsKey("Features.HardwareSettings.BaiyingShellVersion"))
                    {
                        _baiyingSettingsDic.Add("Features.HardwareSettings.BaiyingShellVersion", baiyingShellVersion);
                    }
                    else
                    {
                        _baiyingSettingsDic["Features.HardwareSettings.BaiyingShellVersion"] = baiyingShellVersion;
                    }

                    LogUtil.Logger.Info("GetBaiyingShellVersion: Deserialize success, baiying shell version is:" + baiyingShellVersion);
                }
            }
            catch (Exception ex)
            {
                // The whole exception text, including the stack trace, is logged here, whereas the
                // other methods log only the message.
                LogUtil.Logger.Info($"GetBaiyingShellVersion Exception: {ex}");
            }
        }
    }
}
