/*
 * Gathers power, battery, earphone, keyboard-key, widget and Wi-Fi security settings into the
 * shared _settingsDictionary as string key/value pairs, mapping raw values to labels such as
 * On/Off. Most methods follow one pattern: build a Request with a contract and command, send its
 * JSON through the shared _rpcClient, and log the raw reply. They stop through UpdateCancelLabel
 * when IsServiceRPCNotAavailable flags the error code, and otherwise parse the Response payload.
 * ThinkPowerPerformance uses two dedicated RPC clients instead, and the battery gauge method reads
 * the current user's registry. Every method catches and logs its own exceptions, so one failing
 * feature does not stop the others, and entries added before a failure stay in the dictionary.
 */
namespace DeviceSettingsHeartbeatAddin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Evritra.Modern.Contracts;
    using Evritra.Modern.Contracts.Battery.Common;
    using Evritra.Modern.Contracts.SystemManagement.BatteryManagement;
    using Evritra.VantageService.Utilities;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Heart beat metrics class.
    /// </summary>
    public partial class HeartBeatMetrics
    {
        /// <summary>
        /// Records earphone battery levels and three option flags, but only when the service
        /// reports show_tws as 2. Any other value, or a missing show_tws key (read as 0), adds
        /// nothing.
        /// </summary>
        private static void SmartEngineEarphoneTWS()
        {
            try
            {
                HeartBeatMetrics.Request deviceInLocalResult = new HeartBeatMetrics.Request
                {
                    Contract = "Vantage.SmartEngine.EarphoneTWS",
                    Command = "GetStatus",
                    Payload = string.Empty,
                };
                // MakeRequest returns the raw JSON reply. A null reply is treated as no data, and
                // the whole parsing block below is skipped.
                string responseDeviceInLocal = _rpcClient.MakeRequest(deviceInLocalResult.ToJson());
                // The reply is logged before any parsing, so it appears in the log even when
                // deserialization later throws.
                LogUtil.Logger.Info($"Response for [{deviceInLocalResult.Contract}]: [{deviceInLocalResult.Command}]" + Environment.NewLine + "request:" + Environment.NewLine + deviceInLocalResult.Payload + "response:" + Environment.NewLine + responseDeviceInLocal + Environment.NewLine);

                if (responseDeviceInLocal != null)
                {
                    // The same reply string is deserialized twice: here for ErrorCode and again
                    // below for Payload.
                    var deviceInLocalErrorCode = Serialization<HeartBeatMetrics.Response>.FromJson(responseDeviceInLocal).ErrorCode;
                    // When the service is flagged as unavailable, the error code and this method's
                    // name go to UpdateCancelLabel and no entries are added.
                    if (IsServiceRPCNotAavailable(deviceInLocalErrorCode))
                    {
                        UpdateCancelLabel(deviceInLocalErrorCode, "SmartEngineEarphoneTWS");
                        return;
                    }

                    var deviceInLocalPayload = Serialization<HeartBeatMetrics.Response>.FromJson(responseDeviceInLocal).Payload;
                    if (deviceInLocalPayload != null)
                    {
                        // JObject.Parse throws on a payload that is not a JSON object. The catch
                        // below logs that, and no entries are added.
                        var sobj = Newtonsoft.Json.Linq.JObject.Parse(deviceInLocalPayload);
                        // Every field in this method is read with the same null check, so a
                        // missing key becomes 0 instead of throwing. Value<int> still throws if
                        // the key holds something not convertible to int.
                        var showUI = sobj["show_tws"] != null ? sobj["show_tws"].Value<int>() : 0;

                        switch (showUI)
                        {
                            // Only this value of show_tws leads to any entries being written.
                            case 2:
                                {
                                    // set batteryLeft
                                    var deviceBatteryLeft = sobj["battery_left"] != null ? sobj["battery_left"].Value<int>() : 0;
                                    // The three battery values are stored as raw integers in text
                                    // form. For example, battery_left 85 becomes "85", and an
                                    // absent field is stored as "0".
                                    var deviceBatteryRight = sobj["battery_right"] != null ? sobj["battery_right"].Value<int>() : 0;
                                    var deviceBatteryCase = sobj["battery_case"] != null ? sobj["battery_case"].Value<int>() : 0;
                                    var lowBatteryPopup = sobj["low_battery_popup"] != null ? sobj["low_battery_popup"].Value<int>() : 0;
                                    var ansOrHangup = sobj["answer_hangup"] != null ? sobj["answer_hangup"].Value<int>() : 0;
                                    var switchHeadset = sobj["switch"] != null ? sobj["switch"].Value<int>() : 0;
                                    _settingsDictionary.Add(
                                        "Features.HardwareSettings.Audio.EarphoneTWS.BatteryLeft",
                                        deviceBatteryLeft.ToString());
                                    _settingsDictionary.Add(
                                        "Features.HardwareSettings.Audio.EarphoneTWS.BatteryRight",
                                        deviceBatteryRight.ToString());
                                    _settingsDictionary.Add(
                                        "Features.HardwareSettings.Audio.EarphoneTWS.BatteryCase",
                                        deviceBatteryCase.ToString());
                                    // The option fields are tri-state: 0 leaves the key out, 2
                                    // writes On, and any other nonzero value, such as 1, writes
                                    // Off.
                                    if (lowBatteryPopup != 0)
                                    {
                                        _settingsDictionary.Add(
                                            "Features.HardwareSettings.Audio.EarphoneTWS.LowBatteryPopup",
                                            lowBatteryPopup == 2 ? "On" : "Off");
                                    }

                                    // Uses the same 0 / 2 / other mapping as the low battery popup
                                    // flag.
                                    if (ansOrHangup != 0)
                                    {
                                        _settingsDictionary.Add(
                                            "Features.HardwareSettings.Audio.EarphoneTWS.AnswerHangup",
                                            ansOrHangup == 2 ? "On" : "Off");
                                    }

                                    // Uses the same mapping again; the JSON key is "switch", while
                                    // the stored key ends in SwitchDevice.
                                    if (switchHeadset != 0)
                                    {
                                        _settingsDictionary.Add(
                                            "Features.HardwareSettings.Audio.EarphoneTWS.SwitchDevice",
                                            switchHeadset == 2 ? "On" : "Off");
                                    }

                                    break;
                                }

                            // Any other show_tws value, including the default 0, records nothing
                            // for the earphones.
                            default:
                                break;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Failures are logged at Info level only; entries already added before the
                // exception remain in the dictionary.
                LogUtil.Logger.Info($"SmartEngineEarphoneTWS Exception: {exception.Message}");
            }
        }

        /// <summary>
        /// Reads smart standby settings from one RPC client, then easy resume, intelligent cooling
        /// and always-on USB settings from a second client. Each client is queried only when its
        /// initialize call returns 0.
        /// </summary>
        private static void ThinkPowerPerformance()
        {
            // featureEnabled is the shared out/ref target for every on/off query below, so each
            // read replaces the previous value before it is used.
            bool featureEnabled = false;
            try
            {
                SmartStandbyClient.RpcClient SmartStandbyClient_RpcClient = new SmartStandbyClient.RpcClient();
                // A nonzero result skips only the standby block; the second client below is still
                // created and tried. An exception here, however, skips it too, since both share
                // one try.
                if (SmartStandbyClient_RpcClient.SmartStandbyClientInitialize() == 0)
                {
                    bool state;
                    SmartStandbyClient_RpcClient.ClientGetSmartStandbyEnabled(out state);

                    _settingsDictionary.Add(
                          "Features.HardwareSettings.Power.SmartStandby.EnableToggleButton",
                          state ? "On" : "Off");

                    // Autonomic state is labelled Auto or Manual rather than On/Off.
                    bool isAutonomic = false;
                    SmartStandbyClient_RpcClient.ClientIsAutonomic(out isAutonomic);

                    _settingsDictionary.Add(
                         "Features.HardwareSettings.Power.SmartStandby.IsAutonomic",
                         isAutonomic ? "Auto" : "Manual");

                    // The active start/end string is stored exactly as the client returns it, with
                    // no parsing or reformatting.
                    string ActiveStartEnd;
                    SmartStandbyClient_RpcClient.ClientGetActiveStartEnd(out ActiveStartEnd);

                    _settingsDictionary.Add(
                         "Features.HardwareSettings.Power.SmartStandby.ActiveStartEndTimePicker",
                         ActiveStartEnd);

                    int offDays;
                    string OffDayhealthSmartDaysOfWeekOff = string.Empty;
                    // Index i of wkDays corresponds to bit i+1 of offDays. So sun is bit 1 and sat
                    // is bit 7, and bit 0 only matters through the special case below.
                    List<String> wkDays = new List<String>() { "sun", "mon", "tue", "wed", "thurs", "fri", "sat" };
                    SmartStandbyClient_RpcClient.ClientGetDaysOfWeekOff(out offDays);
                    // The value 1 is handled separately: it yields the five weekday names directly
                    // instead of decoding bits.
                    if (offDays == 1)
                    {
                        OffDayhealthSmartDaysOfWeekOff = "mon,tue,wed,thurs,fri";
                    }
                    else
                    {
                        for (int i = 0; i < 7; i++)
                        {
                            // A day's name is appended when its bit is clear. For example, offDays
                            // 2 has only bit 1 set, so sun is skipped and the result is
                            // "mon,tue,wed,thurs,fri,sat". offDays 0 lists all seven days.
                            if (((offDays >> (i + 1)) & 1) != 1)
                            {
                                // A comma is added only once the string already holds a name, so
                                // the list never starts or ends with one. If bits 1 to 7 are all
                                // set, the string stays empty and is stored empty.
                                if (OffDayhealthSmartDaysOfWeekOff != string.Empty)
                                {
                                    OffDayhealthSmartDaysOfWeekOff += ",";
                                }

                                OffDayhealthSmartDaysOfWeekOff += wkDays[i];
                            }
                        }
                    }

                    _settingsDictionary.Add(
                         "Features.HardwareSettings.Power.SmartStandby.DaysofWeekOffSetButton",
                         OffDayhealthSmartDaysOfWeekOff);
                }

                // This client is independent of the standby client; its initialize result alone
                // decides whether the three feature groups below are read.
                ThinkPowerClient.RpcClient thinkPowerClientRpcClient = new ThinkPowerClient.RpcClient();

                // Initialization must return 0 before any capability or value query is made on
                // this client.
                if (thinkPowerClientRpcClient.ClientInitialize() == 0)
                {
                    /////////////////
                    // Easy Resume //
                    /////////////////

                    Boolean easyResumeCapable;
                    // easyResumeCapable is reused below as the capability flag for intelligent
                    // cooling, its auto mode and always-on USB. Each capability query overwrites
                    // it before it is tested.
                    thinkPowerClientRpcClient.ClientIsEasyResumeCapable(out easyResumeCapable);
                    if (easyResumeCapable)
                    {
                        thinkPowerClientRpcClient.ClientGetEasyResumeEnabled(out featureEnabled);
                        _settingsDictionary.Add(
                                      "Features.HardwareSettings.Power.EasyResume.EnableToggleButton",
                                      featureEnabled ? "On" : "Off");

                        Int32 lockTimeout;
                        thinkPowerClientRpcClient.ClientGetEasyResumeLockTimeout(out lockTimeout);
                        // The fallback text keeps the raw number for values not in the table; for
                        // example, 45 becomes "Unknown value: 45".
                        string comboBoxState = "Unknown value: " + lockTimeout;
                        switch (lockTimeout)
                        {
                            case 0:
                                comboBoxState = "Immediately";
                                break;
                            case 30:
                                comboBoxState = "30 seconds";
                                break;
                            case 60:
                                comboBoxState = "1 minute";
                                break;
                            case 120:
                                comboBoxState = "2 minutes";
                                break;
                            case 300:
                                comboBoxState = "5 minutes";
                                break;
                            case 600:
                                comboBoxState = "10 minutes";
                                break;
                            // 65535 maps to Never. The other cases are counted in seconds, judging
                            // by their labels; for example, 120 gives "2 minutes".
                            case 65535:
                                comboBoxState = "Never";
                                break;
                        }

                        _settingsDictionary.Add(
                                          "Features.HardwareSettings.Power.EasyResume.LockTimeoutComboBox",
                                          comboBoxState);
                    }

                    /////////////////////////
                    // Intelligent Cooling //
                    /////////////////////////

                    thinkPowerClientRpcClient.ClientIsIntelligentCoolingCapable(ref easyResumeCapable);
                    // Cooling state is written as Enable/Disable, not On/Off like the neighbouring
                    // features.
                    if (easyResumeCapable)
                    {
                        thinkPowerClientRpcClient.ClientGetIntelligentCooling(ref featureEnabled);
                        _settingsDictionary.Add(
                                     "Features.HardwareSettings.SmartSettings.IntelligentCooling.EnableToggleButton",
                                     featureEnabled ? "Enable" : "Disable");

                        // The auto-detect key is added only when auto mode is supported.
                        // OptimizeMode below is added whenever cooling itself is capable.
                        thinkPowerClientRpcClient.ClientIsIntelligentCoolingAutoModeSupport(ref easyResumeCapable);
                        if (easyResumeCapable)
                        {
                            thinkPowerClientRpcClient.ClientGetIntelligentCoolingAutoMode(ref featureEnabled);
                            _settingsDictionary.Add(
                                "Features.HardwareSettings.SmartSettings.IntelligentCooling.AutoDetectToggleButton",
                                featureEnabled ? "Enable" : "Disable");
                        }

                        int modeType;
                        thinkPowerClientRpcClient.ClientIntelligentCoolingType(out modeType);
                        // The cooling type goes in as its raw integer text, with no label mapping.
                        _settingsDictionary.Add(
                                     "Features.HardwareSettings.SmartSettings.IntelligentCooling.OptimizeMode",
                                     modeType.ToString());
                    }

                    ///////////////////////
                    // ALways On USB     //
                    ///////////////////////
                    thinkPowerClientRpcClient.ClientIsAlwaysOnUsbCapable(out easyResumeCapable);

                    if (easyResumeCapable)
                    {
                        int alwaysOnUSBVal;
                        thinkPowerClientRpcClient.ClientGetAlwaysOnUSBValue(out alwaysOnUSBVal);
                        // This goes through AddItemForVanNBaiying rather than
                        // _settingsDictionary.Add. Mapping: 1 gives OnOrSleepOnly, 0 gives
                        // Disabled, and any other value, such as 2, gives Enabled.
                        AddItemForVanNBaiying(
                                      "Features.HardwareSettings.Power.AlwaysOnUSB.Mode",
                                      alwaysOnUSBVal == 1 ? "OnOrSleepOnly" : alwaysOnUSBVal == 0 ? "Disabled" : "Enabled");
                    }
                }
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Info($"ThinkPowerPerformance Exception: {exception.Message}");
            }
        }

        /// <summary>
        /// Records whether the keyboard manager answers the device info hot key capability query.
        /// When a payload comes back, that payload is stored as the version.
        /// </summary>
        private static void IdeaDeviceInfoHotKey()
        {
            try
            {
                HeartBeatMetrics.Request requestDeviceInfoHotKey = new HeartBeatMetrics.Request
                {
                    Contract = "SystemUtilities.IdeaKBDManager.DeviceInfoHotKey",
                    Command = "GetCapability"
                };

                string responseDeviceInfoHotKey = _rpcClient.MakeRequest(requestDeviceInfoHotKey.ToJson());
                LogUtil.Logger.Info($"Response for [{requestDeviceInfoHotKey.Contract}]: [{requestDeviceInfoHotKey.Command}]" + Environment.NewLine + "request:" + Environment.NewLine + requestDeviceInfoHotKey.Payload + "response:" + Environment.NewLine + responseDeviceInfoHotKey + Environment.NewLine);

                if (responseDeviceInfoHotKey != null)
                {
                    var errorCode = Serialization<HeartBeatMetrics.Response>.FromJson(responseDeviceInfoHotKey).ErrorCode;
                    // The Capability entry is written before the availability check, so it is
                    // recorded even when the method returns early below. Error code 0 gives yes;
                    // any other code gives no.
                    _settingsDictionary.Add(
                                   "Features.HardwareSettings.IdeaKBDManager.DeviceInfoHotKey.Capability",
                                   errorCode == 0 ? "yes" : "no");

                    if (IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, "IdeaDeviceInfoHotKey");
                        return;
                    }

                    var deviceInfoHotKeyPayload = Serialization<HeartBeatMetrics.Response>.FromJson(responseDeviceInfoHotKey).Payload;
                    // Unlike most methods here, an empty payload is also skipped, so "" never
                    // becomes a Version entry.
                    if (!string.IsNullOrEmpty(deviceInfoHotKeyPayload))
                    {
                        _settingsDictionary.Add(
                                          "Features.HardwareSettings.IdeaKBDManager.DeviceInfoHotKey.Version",
                                          deviceInfoHotKeyPayload);
                    }
                }
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Info($"IdeaDeviceInfoHotKey Exception: {exception.Message}");
            }
        }

        /// <summary>
        /// Records which action type the user-defined key is set to, stored as one of four constant
        /// names from UserDefinedKeyConstants.
        /// </summary>
        private static void IdeaUserDefinedKey()
        {
            try
            {
                HeartBeatMetrics.Request requestIdeaUserDefinedKey = new HeartBeatMetrics.Request
                {
                    Contract = "SystemUtilities.IdeaKBDManager.UserDefinedKey",
                    Command = "Get-UserDefinedKey"
                };

                string responseIdeaUserDefinedKey = _rpcClient.MakeRequest(requestIdeaUserDefinedKey.ToJson());
                LogUtil.Logger.Info($"Response for [{requestIdeaUserDefinedKey.Contract}]: [{requestIdeaUserDefinedKey.Command}]" + Environment.NewLine + "request:" + Environment.NewLine + requestIdeaUserDefinedKey.Payload + "response:" + Environment.NewLine + responseIdeaUserDefinedKey + Environment.NewLine);

                if (responseIdeaUserDefinedKey != null)
                {
                    var errorCodeIdeaUserDefinedKey = Serialization<HeartBeatMetrics.Response>.FromJson(responseIdeaUserDefinedKey).ErrorCode;
                    if (IsServiceRPCNotAavailable(errorCodeIdeaUserDefinedKey))
                    {
                        UpdateCancelLabel(errorCodeIdeaUserDefinedKey, "IdeaUserDefinedKey");
                        return;
                    }

                    var ideaUserDefinedKeyPayload = Serialization<HeartBeatMetrics.Response>.FromJson(responseIdeaUserDefinedKey).Payload;
                    if (ideaUserDefinedKeyPayload != null)
                    {
                        // The payload is deserialized with Json.NET into the keyboard manager's
                        // response model; a null result is rejected by the next check.
                        var userDefinedKeyResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<HeartbeatMetrics.Model.IdeaKBDManager.UserDefinedKeyResponse>(ideaUserDefinedKeyPayload);
                        // All guards must pass: the response exists, Support is exactly the string
                        // "1", and both the setting list and its first entry's settings are
                        // non-empty. Only the first entry is examined.
                        if (userDefinedKeyResponse != null && userDefinedKeyResponse.Support == "1" && userDefinedKeyResponse.SettingList.Count != 0 && userDefinedKeyResponse.SettingList[0].Settings.Count != 0)
                        {
                            // Find returns the first setting whose key matches
                            // UserDefinedKeyActionType; later duplicates are ignored.
                            var actionTypeSetting = userDefinedKeyResponse.SettingList[0].Settings.Find(i => i.Key == "UserDefinedKeyActionType");
                            string defaultUDK = string.Empty;

                            // Values "0" to "3" select the four constant names. Any other value
                            // leaves defaultUDK empty, and that empty string is still stored.
                            switch (actionTypeSetting.Value)
                            {
                                case "0":
                                    defaultUDK = HeartbeatMetrics.Model.IdeaKBDManager.UserDefinedKeyConstants.UDKApplicationFileName;
                                    break;
                                case "1":
                                    defaultUDK = HeartbeatMetrics.Model.IdeaKBDManager.UserDefinedKeyConstants.UDKWebURL;
                                    break;
                                case "2":
                                    defaultUDK = HeartbeatMetrics.Model.IdeaKBDManager.UserDefinedKeyConstants.UDKKeySequence;
                                    break;
                                case "3":
                                    defaultUDK = HeartbeatMetrics.Model.IdeaKBDManager.UserDefinedKeyConstants.UDKText;
                                    break;
                                default:
                                    break;
                            }

                            _settingsDictionary.Add(
                                 "Features.HardwareSettings.Input.KeyboardUserDefinedKey.DefaultUDK",
                                 defaultUDK);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Info($"IdeaUserDefinedKey Exception: {exception.Message}");
            }
        }

        /// <summary>
        /// Reads the battery gauge tray flags from the current user's registry rather than over
        /// RPC.
        /// </summary>
        private static void EvritraBatteryGauge()
        {
            try
            {
                // Note that HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE open different paths in the registry.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"SOFTWARE\\Evritra\\BatteryGauge"))
                {
                    // When the subkey does not exist, nothing is added and no error is logged.
                    if (key != null)
                    {
                        // An absent ShowInTaskbar value reads as 0 and so gives Off. The int cast
                        // throws if the stored value has another type, and the catch logs that.
                        int value = (int)key.GetValue("ShowInTaskbar", 0);
                        string batteryGaugeTrayStatus = value == 1 ? "On" : "Off";
                        _settingsDictionary.Add(
                            "Features.HardwareSettings.Widgets.EvritraBatteryGauge.EnableToggleButton",
                            batteryGaugeTrayStatus);

                        // ShowShareIcon is read only while the tray icon is shown.
                        if (batteryGaugeTrayStatus == "On")
                        {
                            // The default -1 marks an absent value. The method then logs and
                            // returns without a ShowShareIcon entry, keeping the
                            // EnableToggleButton entry already added.
                            value = (int)key.GetValue("ShowShareIcon", -1);
                            if (value == -1)
                            {
                                LogUtil.Logger.Info("it should be win10, no need share icon data");
                                return;
                            }

                            // The variable is reused for the share icon state, again with 1
                            // meaning On and any other value Off.
                            batteryGaugeTrayStatus = value == 1 ? "On" : "Off";
                            _settingsDictionary.Add(
                            "Features.HardwareSettings.Widgets.EvritraBatteryGauge.ShowShareIcon",
                            batteryGaugeTrayStatus);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Info($"EvritraBatteryGauge Exception: {exception.Message}");
            }
        }

        /// <summary>
        /// Records whether the battery widget host reports itself as running, as On or Off.
        /// </summary>
        private static void EvritraBatteryWidget()
        {
            try
            {
                HeartBeatMetrics.Request requestIsRunning = new HeartBeatMetrics.Request
                {
                    Contract = "BatteryWidget",
                    Command = "Get-BatteryWidgetStatus"
                };

                string responseIsRunning = _rpcClient.MakeRequest(requestIsRunning.ToJson());
                LogUtil.Logger.Info($"Response for [{requestIsRunning.Contract}]: [{requestIsRunning.Command}]" + Environment.NewLine + "request:" + Environment.NewLine + requestIsRunning.Payload + "response:" + Environment.NewLine + responseIsRunning + Environment.NewLine);

                if (responseIsRunning != null)
                {
                    var errorCode = Serialization<HeartBeatMetrics.Response>.FromJson(responseIsRunning).ErrorCode;
                    if (IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, "EvritraBatteryWidget");
                        return;
                    }

                    var payload = Serialization<HeartBeatMetrics.Response>.FromJson(responseIsRunning).Payload;
                    if (payload != null)
                    {
                        // IsRunning is a string, not a bool, so it is compared as text on the next
                        // line.
                        string value = Newtonsoft.Json.JsonConvert.DeserializeObject<HeartBeatMetrics.BatteryWidgetHostStatusResponse>(payload).IsRunning;
                        // A case-insensitive ordinal match: "True" or "TRUE" gives On, and any
                        // other text gives Off.
                        string batteryWidgetStatus = EqualOrdinalIgnoreCase(value, "true") ? "On" : "Off";
                        _settingsDictionary.Add(
                            "Features.HardwareSettings.Widgets.BatteryWidget.EnableToggleButton",
                            batteryWidgetStatus);
                    }
                }
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Info($"EvritraBatteryWidget Exception: {exception.Message}");
            }
        }

        /// <summary>
        /// Records Wi-Fi security as Enabled or Disabled, based on the state returned by the Wi-Fi
        /// security contract.
        /// </summary>
        private static void WifiSecurity()
        {
            try
            {
                // Contract and command names come from ContractConstants rather than literals. The
                // payload passes one fixed AppPfn setting.
                HeartBeatMetrics.Request requestWifiSecurity = new HeartBeatMetrics.Request
                {
                    Contract = Evritra.Modern.Contracts.WiFiSecurity.ContractConstants.Get.ContractName,
                    Command = Evritra.Modern.Contracts.WiFiSecurity.ContractConstants.Get.CommandNameGetState,
                    Payload = "{\"SettingList\":[{\"key\":\"AppPfn\",\"value\":\"E046963F.EvritraCompanion_k1h2ywk1493x8\"}]}",
                };

                string responseWifiSecurity = _rpcClient.MakeRequest(requestWifiSecurity.ToJson());
                LogUtil.Logger.Info($"Response for [{requestWifiSecurity.Contract}]: [{requestWifiSecurity.Command}]" + Environment.NewLine + "request:" + Environment.NewLine + requestWifiSecurity.Payload + "response:" + Environment.NewLine + responseWifiSecurity + Environment.NewLine);

                if (responseWifiSecurity != null)
                {
                    var errorCode = Serialization<HeartBeatMetrics.Response>.FromJson(responseWifiSecurity).ErrorCode;
                    if (IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, "WifiSecurity");
                        return;
                    }

                    var wifiSecurityPayload = Serialization<HeartBeatMetrics.Response>.FromJson(responseWifiSecurity).Payload;
                    if (wifiSecurityPayload != null)
                    {
                        // The payload is deserialized into WiFiSecurityStateResponse, whose State
                        // object holds the flags checked below.
                        var response = Newtonsoft.Json.JsonConvert.DeserializeObject<Evritra.Modern.Contracts.WiFiSecurity.WiFiSecurityStateResponse>(wifiSecurityPayload);

                        // Determine Wi-Fi Security is enabled, only when all below conditions are true
                        // Condition 1: User switch has been turned on
                        // Condition 2: Key is exists and IsEnabled
                        // Condition 3: IsSupported
                        // Condition 4: SystemPolicy enabled
                        string wifiSecurityEnabled = "Disabled";
                        // The result stays Disabled unless every nested check passes. The nullable
                        // flags count as false when null through GetValueOrDefault, so a missing
                        // IsEnabled, IsSupported or SystemPolicy gives Disabled.
                        if (response.State.UserPreference)
                        {
                            if (response.State.IsEnabled.GetValueOrDefault())
                            {
                                if (response.State.IsSupported.GetValueOrDefault())
                                {
                                    if (response.State.SystemPolicy.GetValueOrDefault())
                                    {
                                        wifiSecurityEnabled = "Enabled";
                                    }
                                }
                            }
                        }

                        _settingsDictionary.Add(
                                     "Features.WifiSecurity.EnableWifiSecurity",
                                     wifiSecurityEnabled);
                        // This success line is logged only after the entry has been added.
                        LogUtil.Logger.Info("Wifi Security: Deserialize success");
                    }
                }
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Info($"WifiSecurity Exception: {exception.Message}");
            }
        }

        /// <summary>
        /// Derives express charge and conservation mode states from a single battery charge mode
        /// reading. Each is reported only when the supported-mode list includes it.
        /// </summary>
        private static void IdeaConservationModeNExpressCharge()
        {
            try
            {
                HeartBeatMetrics.Request requestBatteryChargeMode = new HeartBeatMetrics.Request
                {
                    Contract = "SystemManagement.BatteryMgmt",
                    Command = "Get-BatteryChargeMode",
                    Payload = string.Empty,
                };

                string responseBatteryChargeMode = _rpcClient.MakeRequest(requestBatteryChargeMode.ToJson());
                LogUtil.Logger.Info($"Response for [{requestBatteryChargeMode.Contract}]: [{requestBatteryChargeMode.Command}]" + Environment.NewLine + "request:" + Environment.NewLine + requestBatteryChargeMode.Payload + "response:" + Environment.NewLine + responseBatteryChargeMode + Environment.NewLine);

                if (responseBatteryChargeMode != null)
                {
                    var errorCode = Serialization<HeartBeatMetrics.Response>.FromJson(responseBatteryChargeMode).ErrorCode;
                    if (IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, "IdeaConservationModeNExpressCharge");
                        return;
                    }

                    var payload = Serialization<HeartBeatMetrics.Response>.FromJson(responseBatteryChargeMode).Payload;
                    if (payload != null)
                    {
                        BatteryMgmtResponse response = Newtonsoft.Json.JsonConvert.DeserializeObject<BatteryMgmtResponse>(payload);
                        // Both the deserialized object and its SettingList must be non-null before
                        // any lookup; otherwise nothing is added and no success line is logged.
                        if (response != null && response.SettingList != null)
                        {
                            // find whether Get capability has Quick Charge and Storage Charge;
                            var setting = response.SettingList.FirstOrDefault(o => o.Key == "Supported-BatteryChargeMode");
                            if (setting != null)
                            {
                                bool hasConservationMode = false;
                                bool hasExpressCharge = false;
                                // The supported modes arrive as one comma-separated string. Each
                                // part is compared case-insensitively to the enum names, with
                                // Storage standing for conservation mode and Quick for express
                                // charge; for example, "Quick,Storage" sets both flags.
                                string[] valueMode = setting.Value.Split(',');
                                if (valueMode.Any(o => EqualCultureIgnoreCase(o, BatteryChargeMode.Storage.ToString())))
                                {
                                    hasConservationMode = true;
                                }

                                if (valueMode.Any(o => EqualCultureIgnoreCase(o, BatteryChargeMode.Quick.ToString())))
                                {
                                    hasExpressCharge = true;
                                }

                                // according to current setting, to determine state
                                // if capability not have setting, then no need send current state
                                var settingCurrentMode = response.SettingList.FirstOrDefault(o => o.Key == "BatteryChargeMode");
                                // Without a current-mode entry nothing is reported, even when the
                                // capability list was found.
                                if (settingCurrentMode != null)
                                {
                                    BatteryChargeMode currentMode = BatteryChargeMode.Normal;
                                    // Enum.TryParse matches enum names case-sensitively and also
                                    // accepts numeric strings. A failed parse adds nothing.
                                    if (Enum.TryParse(settingCurrentMode.Value, out currentMode))
                                    {
                                        string valueExpressCharge = string.Empty;
                                        string valueConservation = string.Empty;
                                        // Each part applies only if supported. Normal gives
                                        // express Stopped and conservation Off; Quick gives
                                        // Started and Off; Storage gives Stopped and On. Any mode
                                        // not listed leaves both strings empty.
                                        switch (currentMode)
                                        {
                                            case BatteryChargeMode.Normal:
                                                if (hasExpressCharge)
                                                {
                                                    valueExpressCharge = "Stopped";
                                                }

                                                if (hasConservationMode)
                                                {
                                                    valueConservation = "Off";
                                                }

                                                break;
                                            case BatteryChargeMode.Quick:
                                                if (hasExpressCharge)
                                                {
                                                    valueExpressCharge = "Started";
                                                }

                                                if (hasConservationMode)
                                                {
                                                    valueConservation = "Off";
                                                }

                                                break;
                                            case BatteryChargeMode.Storage:
                                                if (hasConservationMode)
                                                {
                                                    valueConservation = "On";
                                                }

                                                if (hasExpressCharge)
                                                {
                                                    valueExpressCharge = "Stopped";
                                                }

                                                break;
                                        }

                                        // An empty string means the feature is unsupported or the
                                        // mode was not matched, so that key is left out.
                                        if (valueExpressCharge != string.Empty)
                                        {
                                            // Both charge entries go through
                                            // AddItemForVanNBaiying, like the always-on USB mode,
                                            // not through _settingsDictionary.Add.
                                            AddItemForVanNBaiying(
                                                "Features.HardwareSettings.Power.ExpressCharge.StartButton",
                                                valueExpressCharge);
                                        }

                                        if (valueConservation != string.Empty)
                                        {
                                            AddItemForVanNBaiying(
                                                "Features.HardwareSettings.Power.ConservationMode.EnableToggleButton",
                                                valueConservation);
                                        }
                                    }
                                }
                            }

                            // Logged whenever SettingList is present, even if no entry was added.
                            LogUtil.Logger.Info("BatteryChargeMode: Deserialize success");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Info($"IdeaConservationModeNExpressCharge Exception: {exception.Message}");
            }
        }

        /// <summary>
        /// Reports the battery temporary mode as a short label, using the same battery management
        /// contract as the charge mode query.
        /// </summary>
        private static void BatteryTemporaryMode()
        {
            try
            {
                HeartBeatMetrics.Request requestBatteryTemporaryMode = new HeartBeatMetrics.Request
                {
                    Contract = "SystemManagement.BatteryMgmt",
                    Command = "Get-BatteryTemporaryMode",
                    Payload = string.Empty,
                };

                string responseBatteryTemporaryMode = _rpcClient.MakeRequest(requestBatteryTemporaryMode.ToJson());
                LogUtil.Logger.Info($"Response for [{requestBatteryTemporaryMode.Contract}]: [{requestBatteryTemporaryMode.Command}]" + Environment.NewLine + "request:" + Environment.NewLine + requestBatteryTemporaryMode.Payload + "response:" + Environment.NewLine + responseBatteryTemporaryMode + Environment.NewLine);

                if (responseBatteryTemporaryMode != null)
                {
                    var errorCode = Serialization<HeartBeatMetrics.Response>.FromJson(responseBatteryTemporaryMode).ErrorCode;
                    if (IsServiceRPCNotAavailable(errorCode))
                    {
                        UpdateCancelLabel(errorCode, "BatteryTemporaryMode");
                        return;
                    }

                    var payload = Serialization<HeartBeatMetrics.Response>.FromJson(responseBatteryTemporaryMode).Payload;
                    if (payload != null)
                    {
                        BatteryMgmtResponse response = Newtonsoft.Json.JsonConvert.DeserializeObject<BatteryMgmtResponse>(payload);
                        // The null-conditional check covers both a null deserialized object and a
                        // missing SettingList.
                        if (response?.SettingList != null)
                        {
                            var setting = response.SettingList.FirstOrDefault(o => o.Key == "BatteryTemporaryMode");

                            if (setting != null)
                            {
                                BatteryTemporaryModeType temporaryModeType = BatteryTemporaryModeType.None;
                                // A value that fails to parse, or parses to None or any mode not
                                // listed, leaves the label empty, so no entry is written.
                                if (Enum.TryParse(setting.Value, out temporaryModeType))
                                {
                                    string recBatterytempMode = string.Empty;
                                    // Permanent keeps its name, PlugIn becomes PI, and
                                    // DynamicLifeSpan becomes DLS.
                                    switch (temporaryModeType)
                                    {
                                        case BatteryTemporaryModeType.Permanent:
                                            recBatterytempMode = "Permanent";
                                            break;
                                        case BatteryTemporaryModeType.PlugIn:
                                            recBatterytempMode = "PI";
                                            break;
                                        case BatteryTemporaryModeType.DynamicLifeSpan:
                                            recBatterytempMode = "DLS";
                                            break;
                                    }

                                    if (recBatterytempMode != string.Empty)
                                    {
                                        _settingsDictionary.Add(
                                                       "Features.HardwareSettings.Power.BatteryTemporaryMode.CurrentMode",
                                                       recBatterytempMode);
                                    }
                                }

                                // Logged whenever the setting exists, including when its value
                                // failed to parse.
                                LogUtil.Logger.Info("BatteryTempModeSetting: Deserialize success");
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Info($"BatteryTemporaryMode Exception: {exception.Message}");
            }
        }
    }
}
