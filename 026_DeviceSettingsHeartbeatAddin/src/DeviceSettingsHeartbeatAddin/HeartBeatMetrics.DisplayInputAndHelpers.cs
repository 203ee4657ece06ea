/*
 * Gathers device setting states from a local service over RPC and stores them as readable labels,
 * and also gathers capability lists for a single capability event. Each collector builds a Request
 * with a contract and command, sends it through the shared static _rpcClient, and checks the
 * reply's error code with IsServiceRPCNotAavailable before reading the payload. It then
 * deserializes the payload and maps raw values to labels such as "On"/"Off". Results go into
 * _settingsDictionary, either directly or through AddItemForVanNBaiying. The helpers turn raw
 * ints, bools, enums, timers and version numbers into those labels, and GetCapabilityMetrics
 * merges capability lists and passes them to EventLogger.
 */
using DeviceSettingsHeartbeatAddin.Model.BatteryMgmt;
using DeviceSettingsHeartbeatAddin.Model.DiagnosisResultQueryInfo;
using DeviceSettingsHeartbeatAddin.Model.Power;
using DeviceSettingsHeartbeatAddin.Model.SmartCommandCenter;
using DeviceSettingsHeartbeatAddin.Services;
using HeartbeatMetrics.Model;
using HeartbeatMetrics.Model.ChargingMode;
using HeartbeatMetrics.Model.CorlorEnchancement;
using HeartbeatMetrics.Model.DisplayConfig.Setting;
using HeartbeatMetrics.Model.Oled;
using HeartbeatMetrics.Model.OsdHotkey;
using HeartbeatMetrics.Model.OutlookQuickBooster;
using HeartbeatMetrics.Model.OutlookSmartBooster;
using HeartbeatMetrics.Model.PageDown;
using HeartbeatMetrics.Model.PersonalizeSettings;
using HeartbeatMetrics.Model.PointingDevice;
using HeartbeatMetrics.Model.PowerDashboard;
using HeartbeatMetrics.Model.PowerMode;
using HeartbeatMetrics.Model.PrimaryOSDetection;
using HeartbeatMetrics.Model.SmartGesture;
using HeartbeatMetrics.Model.SuspendResume;
using HeartbeatMetrics.Model.ThinkKBDManager;
using HeartbeatMetrics.Model.VantageTool;
using GarneVel.AddinInterface;
using GarneVel.AiNoiseCancellationRpcClient;
using GarneVel.PowerRpcClient;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using SmartSenseHsaRpcClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceSettingsHeartbeatAddin
{
    public partial class HeartBeatMetrics
    {
        /// <summary>
        /// Records the Super Resolution mode, but only when the service reports it as supported.
        /// Any exception is logged and swallowed, so a failure ends only this collector and leaves
        /// no item behind.
        /// </summary>
        private static void SuperResolution()
        {
            try
            {
                var Request = new Request
                {
                    Contract = "SystemManagement.SuperResolution",
                    Command = "Get-Capability",
                    Payload = ""
                };
                bool isSupport = false;

                // A null reply skips everything, including the success log, and records nothing.
                var Response = _rpcClient.MakeRequest(Request.ToJson(), null, null);
                if (Response != null)
                {
                    // The reply is deserialized once for its error code and again for its payload.
                    // An unavailable service is reported through UpdateCancelLabel with this
                    // method's name, and no payload is read.
                    Int32 rtValue = Serialization<Response>.FromJson(Response).ErrorCode;
                    if (IsServiceRPCNotAavailable(rtValue))
                    {
                        UpdateCancelLabel(rtValue, nameof(SuperResolution));
                        return;
                    }

                    var srList = Serialization<Response>.FromJson(Response).Payload;
                    if (srList != null)
                    {
                        var srSettings = Serialization<SRSettingList>.FromJson(srList).SettingListItem;

                        // The loop is order dependent: isSupport starts false and is set only by
                        // the "Supported" item. A "CurrentMode" item is recorded only if
                        // "Supported" with value 1 appears before it in the list.
                        for (Int32 i = 0; i < srSettings.Count; i++)
                        {
                            if (srSettings[i].Key == "Supported")
                            {
                                // Value must be numeric text. "1" gives true, and "0" or any other
                                // number gives false. Non-numeric text throws, and the catch below
                                // handles it.
                                isSupport = (Convert.ToInt32(srSettings[i].Value) == 1) ? true : false;
                            }

                            if (srSettings[i].Key == "CurrentMode")
                            {
                                if (isSupport == true)
                                {
                                    // Traced through GetIntValueState: mode 1 gives "On", 0 gives
                                    // "Off", and any other number such as 2 also gives "Off".
                                    string CurSRValue = GetIntValueState(Convert.ToInt32(srSettings[i].Value), "On", "Off");

                                    AddItemForVanNBaiying("Features.HardwareSettings.SmartSettings.IntelligentMedia.SuperResolution", CurSRValue);
                                }
                            }
                        }

                        LogUtil.Logger.Info("SR: metrics collect success");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("SuperResolution Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Records the dynamic GPU mode label when the service reports Support == 1. The structure
        /// matches SuperResolution, but the payload is read as a single object rather than a
        /// key/value list.
        /// </summary>
        private static void DynamicGup()
        {
            try
            {
                var Request = new Request
                {
                    Contract = "SystemManagement.DynamicGpu",
                    Command = "Get-Mode",
                    Payload = ""
                };

                bool isSupport = false;
                var Response = _rpcClient.MakeRequest(Request.ToJson(), null, null);

                if (Response != null)
                {
                    Int32 rtValue = Serialization<Response>.FromJson(Response).ErrorCode;
                    if (IsServiceRPCNotAavailable(rtValue))
                    {
                        UpdateCancelLabel(rtValue, nameof(DynamicGup));
                        return;
                    }

                    var dynamicGpuListResponse = Serialization<Response>.FromJson(Response).Payload;
                    if (dynamicGpuListResponse != null)
                    {
                        // A null deserialization result skips the mode but still writes the
                        // success log below.
                        var dgService = SerializeUtil.Serialization<Evritra.Modern.Contracts.Power.DynamicGpuGetResponse>.FromJson(dynamicGpuListResponse);

                        if (dgService != null)
                        {
                            // Only an exact 1 counts as supported. 0 or any other value records
                            // nothing.
                            isSupport = (dgService.Support == 1) ? true : false;
                            if (isSupport == true)
                            {
                                string sDgMode = string.Empty;
                                // Listed modes map to fixed labels; DGPU_NONE is still recorded,
                                // as "NA". An unlisted enum value falls back to its ToString text,
                                // so new modes are recorded rather than dropped.
                                switch (dgService.DgpuMode)
                                {
                                    case DgpuMode.DGPU_NONE:
                                        sDgMode = "NA";
                                        break;
                                    case DgpuMode.DGPU_IGPU_PRIORITY:
                                        sDgMode = "IGPUPriority";
                                        break;
                                    case DgpuMode.DGPU_AUTO_IGPU_ON_BATTERY:
                                        sDgMode = "AutoIGPUOnBattery";
                                        break;
                                    case DgpuMode.DGPU_HYBRID:
                                        sDgMode = "Hybrid";
                                        break;
                                    default:
                                        sDgMode = dgService.DgpuMode.ToString();
                                        break;
                                }

                                if (!string.IsNullOrEmpty(sDgMode))
                                {
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.DynamicGpu.Mode", sDgMode);
                                }
                            }
                        }

                        LogUtil.Logger.Info("DynamicGup: metrics collect success");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("DynamicGup Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Records whether the Caps Lock and Num Lock on-screen indicators are on, using one entry
        /// per indicator type from the OSD list.
        /// </summary>
        private static void IdeaOsdIntegration()
        {
            try
            {
                var Request = new Request
                {
                    Contract = "SystemUtilities.IdeaKBDManager.HotkeyOSD",
                    Command = "Get-CapsNumLkOSDStatus",
                    Payload = ""
                };

                var Response = _rpcClient.MakeRequest(Request.ToJson(), null, null);
                // The raw request payload and reply are logged before any parsing, so the log
                // keeps the reply even when deserialization later throws.
                LogUtil.Logger.Info($"Response for [{Request.Contract}]: [{Request.Command}]{Environment.NewLine}" +
                      $"request:{Environment.NewLine}{Request.Payload}" +
                      $"response:{Environment.NewLine}{Response}{Environment.NewLine}");

                if (Response != null)
                {
                    Int32 rtValue = Serialization<Response>.FromJson(Response).ErrorCode;
                    if (IsServiceRPCNotAavailable(rtValue))
                    {
                        UpdateCancelLabel(rtValue, nameof(IdeaOsdIntegration));
                        return;
                    }

                    var sResponse = Serialization<Response>.FromJson(Response).Payload;
                    if (sResponse != null)
                    {
                        var responseModel = Newtonsoft.Json.JsonConvert.DeserializeObject<HeartbeatMetrics.Model.HotkeyOSD.OSDStatusResponse>(sResponse);

                        if (responseModel != null && responseModel.OSDList != null)
                        {
                            foreach (var item in responseModel.OSDList)
                            {
                                // NotSupported entries are skipped entirely, so an unsupported
                                // indicator adds no key.
                                if (item.Status != HeartbeatMetrics.Model.HotkeyOSD.OSDStatusType.NotSupported)
                                {
                                    string status;
                                    if (item.Status == HeartbeatMetrics.Model.HotkeyOSD.OSDStatusType.On)
                                    {
                                        status = "On";
                                    }
                                    else if (item.Status == HeartbeatMetrics.Model.HotkeyOSD.OSDStatusType.Off)
                                    {
                                        status = "Off";
                                    }
                                    else
                                    {
                                        // Statuses other than On and Off are skipped, and so are
                                        // types other than CapsLk and NumLk. In both cases,
                                        // continue moves on to the next list entry.
                                        continue;
                                    }
                                    switch (item.Type)
                                    {
                                        case HeartbeatMetrics.Model.HotkeyOSD.OSDType.CapsLk:
                                            // These keys are written straight into
                                            // _settingsDictionary rather than through
                                            // AddItemForVanNBaiying.
                                            _settingsDictionary.Add("Features.HardwareSettings.Input.CapsLkOSD.Status", status);
                                            break;
                                        case HeartbeatMetrics.Model.HotkeyOSD.OSDType.NumLk:
                                            _settingsDictionary.Add("Features.HardwareSettings.Input.NumLkOSD.Status", status);
                                            break;
                                        default: continue;
                                    }
                                }
                            }
                            LogUtil.Logger.Info("CapsNumLk: " + $"Deserialize success");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("IdeaOsdIntegration Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Records the battery night-charge mode as "On" or "Off" when the service reports it as
        /// supported.
        /// </summary>
        private static void IdeaBatteryNightCharge()
        {
            try
            {
                var Request = new Request
                {
                    Contract = "SystemManagement.BatteryMgmt",
                    Command = "Get-BatteryNightChargeMode",
                    Payload = ""
                };

                var Response = _rpcClient.MakeRequest(Request.ToJson(), null, null);
                LogUtil.Logger.Info($"Response for [{Request.Contract}]: [{Request.Command}]{Environment.NewLine}" +
                      $"request:{Environment.NewLine}{Request.Payload}" +
                      $"response:{Environment.NewLine}{Response}{Environment.NewLine}");

                if (Response != null)
                {
                    Int32 rtValue = Serialization<Response>.FromJson(Response).ErrorCode;
                    if (IsServiceRPCNotAavailable(rtValue))
                    {
                        UpdateCancelLabel(rtValue, nameof(IdeaBatteryNightCharge));
                        return;
                    }

                    var sResponse = Serialization<Response>.FromJson(Response).Payload;
                    if (sResponse != null)
                    {
                        var responseModel = Newtonsoft.Json.JsonConvert.DeserializeObject<Evritra.Modern.Contracts.BatteryManagement.BatteryMgmtResponse>(sResponse);


                        // A missing model, a null mode or NotSupported all return before the
                        // success log is written.
                        if (responseModel == null || responseModel.BatteryNightChargeMode == null ||
                            responseModel.BatteryNightChargeMode == Evritra.Modern.Contracts.BatteryManagement.BatteryNightChargeModeType.NotSupported)
                            return;

                        // Only On and Off produce an item. Any other enum value records nothing
                        // but still reaches the success log.
                        if (responseModel.BatteryNightChargeMode == Evritra.Modern.Contracts.BatteryManagement.BatteryNightChargeModeType.On)
                        {
                            AddItemForVanNBaiying("Features.HardwareSettings.Power.BatteryNightCharge.CurrentMode", "On");
                        }
                        else if (responseModel.BatteryNightChargeMode == Evritra.Modern.Contracts.BatteryManagement.BatteryNightChargeModeType.Off)
                        {
                            AddItemForVanNBaiying("Features.HardwareSettings.Power.BatteryNightCharge.CurrentMode", "Off");
                        }

                        LogUtil.Logger.Info("BatteryNightChargeMode: " + $"Deserialize success");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("IdeaBatteryNightCharge Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Records the touchpad, touchscreen and air gesture settings, each only when its matching
        /// "...Supported" key has the value 1.
        /// </summary>
        private static void IdeaSmartGesture()
        {
            try
            {
                var Request = new Request
                {
                    Contract = "SystemManagement.SmartGesture",
                    Command = "Get-AllSettings",
                    Payload = ""
                };

                var Response = _rpcClient.MakeRequest(Request.ToJson(), null, null);
                LogUtil.Logger.Info($"Response for [{Request.Contract}]: [{Request.Command}]{Environment.NewLine}" +
                      $"request:{Environment.NewLine}{Request.Payload}" +
                      $"response:{Environment.NewLine}{Response}{Environment.NewLine}");

                if (Response != null)
                {
                    Int32 rtValue = Serialization<Response>.FromJson(Response).ErrorCode;
                    if (IsServiceRPCNotAavailable(rtValue))
                    {
                        UpdateCancelLabel(rtValue, nameof(IdeaSmartGesture));
                        return;
                    }

                    var sResponse = Serialization<Response>.FromJson(Response).Payload;
                    if (sResponse != null)
                    {
                        var responseModel = Newtonsoft.Json.JsonConvert.DeserializeObject<HeartbeatMetrics.Model.SmartGesture.SGSettingsResponse>(sResponse);

                        if (responseModel != null && responseModel.SettingList != null)
                        {
                            // Every counter defaults to 0. A key missing from the list therefore
                            // counts as unsupported or off, and no item is added for it.
                            int TpSupport = 0, TpValue = 0;
                            int TsSupport = 0, TsValue = 0;
                            int AgSupport = 0, AgValue = 0;

                            foreach (var item in responseModel.SettingList)
                            {
                                // Unknown keys are ignored. If a key repeats, the last occurrence
                                // wins.
                                switch (item.Key)
                                {
                                    case "Touchpad":
                                        TpValue = item.Value;
                                        break;
                                    case "TouchpadSupported":
                                        TpSupport = item.Value;
                                        break;
                                    case "Touchscreen":
                                        TsValue = item.Value;
                                        break;
                                    case "TouchscreenSupported":
                                        TsSupport = item.Value;
                                        break;
                                    case "AirGesture":
                                        AgValue = item.Value;
                                        break;
                                    case "AirGestureSupported":
                                        AgSupport = item.Value;
                                        break;
                                }
                            }

                            if (TpSupport == 1)
                            {
                                // Any value other than 1 is reported as "Off". For example,
                                // TouchpadSupported = 1 with Touchpad = 2 records "Off".
                                string sTpStatus = TpValue == 1 ? "On" : "Off";
                                AddItemForVanNBaiying("Features.HardwareSettings.SmartSettings.SmartGesture.Touchpad", sTpStatus);
                            }

                            if (TsSupport == 1)
                            {
                                string sTsStatus = TsValue == 1 ? "On" : "Off";
                                AddItemForVanNBaiying("Features.HardwareSettings.SmartSettings.SmartGesture.Touchscreen", sTsStatus);
                            }

                            if (AgSupport == 1)
                            {
                                string sAgStatus = AgValue == 1 ? "On" : "Off";
                                AddItemForVanNBaiying("Features.HardwareSettings.SmartSettings.SmartGesture.AirGesture", sAgStatus);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("IdeaSmartGesture Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Records the precision touchpad on/off status when the service reports support. Unlike
        /// most collectors here, it writes no success log.
        /// </summary>
        private static void PrecisionTouchPad()
        {
            try
            {
                var Request = new Request
                {
                    Contract = "SystemManagement.PrecisionTouchPad",
                    Command = "Get-PrecisionTouchPad",
                    Payload = ""
                };

                var Response = _rpcClient.MakeRequest(Request.ToJson(), null, null);
                LogUtil.Logger.Info($"Response for [{Request.Contract}]: [{Request.Command}]{Environment.NewLine}" +
                      $"request:{Environment.NewLine}{Request.Payload}" +
                      $"response:{Environment.NewLine}{Response}{Environment.NewLine}");

                if (Response != null)
                {
                    Int32 rtValue = Serialization<Response>.FromJson(Response).ErrorCode;
                    if (IsServiceRPCNotAavailable(rtValue))
                    {
                        UpdateCancelLabel(rtValue, nameof(PrecisionTouchPad));
                        return;
                    }

                    var sResponse = Serialization<Response>.FromJson(Response).Payload;
                    // An empty payload also returns here. The other collectors only test for null.
                    if (string.IsNullOrEmpty(sResponse))
                        return;

                    var responseModel = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.PrecisionTouchPad.TouchPadResponse>(sResponse);

                    if (responseModel == null || !responseModel.Support)
                        return;

                    // Status 0 gives "Off", and any other number, for example 2, gives "On".
                    _settingsDictionary.Add("Features.HardwareSettings.Input.PrecisionTouchPad.Status", responseModel.Status == 0 ? "Off" : "On");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("PrecisionTouchPad Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Records whether the Fn and Ctrl key swap is on, written directly to _settingsDictionary,
        /// only when Support is true.
        /// </summary>
        private static void IdeaFnCtrlSwap()
        {
            try
            {
                var Request = new Request
                {
                    Contract = "SystemManagement.FnCtrlSwap",
                    Command = "Get-FnCtrlSwap",
                    Payload = ""
                };

                var Response = _rpcClient.MakeRequest(Request.ToJson(), null, null);
                LogUtil.Logger.Info($"Response for [{Request.Contract}]: [{Request.Command}]{Environment.NewLine}" +
                      $"request:{Environment.NewLine}{Request.Payload}" +
                      $"response:{Environment.NewLine}{Response}{Environment.NewLine}");

                if (Response != null)
                {
                    Int32 rtValue = Serialization<Response>.FromJson(Response).ErrorCode;
                    if (IsServiceRPCNotAavailable(rtValue))
                    {
                        UpdateCancelLabel(rtValue, nameof(IdeaFnCtrlSwap));
                        return;
                    }

                    var sResponse = Serialization<Response>.FromJson(Response).Payload;

                    if (sResponse != null)
                    {
                        var responseModel = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.IdeaFnCtrlSwap.FnCtrlResponse>(sResponse);

                        if (responseModel == null || !responseModel.Support)
                            return;

                        // As with the touchpad, 0 means "Off" and every non-zero Status means
                        // "On".
                        _settingsDictionary.Add("Features.HardwareSettings.Input.IdeaFnCtrlSwap.Status", responseModel.Status == 0 ? "Off" : "On");
                        LogUtil.Logger.Info("IdeaFnCtrlSwap: " + $"Deserialize success");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("IdeaFnCtrlSwap Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Invariant-culture, case-insensitive comparison. Two nulls compare equal, and null
        /// against text does not.
        /// </summary>
        private static bool EqualCultureIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Ordinal comparison that ignores case: character codes are compared after case folding,
        /// without culture rules.
        /// </summary>
        private static bool EqualOrdinalIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns "true" or "false" text, in any casing, into trueVal or falseVal. Anything
        /// bool.TryParse rejects, such as "yes", "1" or null, returns defaultVal.
        /// </summary>
        private static string GetStateValue(string strToParse, string defaultVal, string trueVal, string falseVal)
        {
            var result = defaultVal;

            if (bool.TryParse(strToParse, out var boolValue))
            {
                result = boolValue ? trueVal : falseVal;
            }

            return result;
        }

        /// <summary>
        /// True when some capability has exactly this key, with case-sensitive matching, and a
        /// value equal to "true" ignoring case. An empty list gives false.
        /// </summary>
        private static bool Battery_ExistItem(List<Evritra.Modern.Contracts.Battery.Common.Capability> capabilityList, string itemName)
        {
            return capabilityList.Any(c => c.Key == itemName && EqualCultureIgnoreCase(c.Value, bool.TrueString.ToLower()));
        }

        /// <summary>
        /// Same test as Battery_ExistItem, for pointing-device capabilities whose members are named
        /// key and value. "True" and "true" both match because the comparison ignores case.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        private static bool PointingDevice_ExistItem(List<Evritra.Modern.Plugins.Core.PointingDeviceContracts.Capability> capabilityList, string itemName)
        {
            return capabilityList.Any(o => o.key == itemName && EqualCultureIgnoreCase(o.value, true.ToString()));
        }

        /// <summary>
        /// Same key and "true"-value test, over the keyboard manager's capability model.
        /// </summary>
        private static bool ThinkKBDManager_ExistItem(List<HeartbeatMetrics.Model.ThinkKBDManager.Capability> capabilityList, string itemName)
        {
            return capabilityList.Any(o => o.key == itemName && EqualCultureIgnoreCase(o.value, true.ToString()));
        }

        /// <summary>
        /// Parses the text as hexadecimal, not decimal. "1A" gives 26, and "10" gives 16. On a
        /// parse failure it logs an error and returns 0, which cannot be told apart from a real
        /// "0".
        /// </summary>
        private static int TryToInt32(string value)
        {
            int result = 0;

            try
            {
                result = Convert.ToInt32(value, 16);
            }
            catch
            {
                LogUtil.Logger.Error("try to int32 fail");
            }

            return result;
        }

        /// <summary>
        /// Builds the OLED timer label. The trigger is checked first, with case-sensitive ordinal
        /// matching, and the numeric timer is read only when the trigger is neither "None" nor
        /// "KeyMouseIdleHalf".
        /// </summary>
        private static string GetSettingTimerValue(Evritra.Modern.Contracts.OLED.Setting setting)
        {
            string result;
            if (string.Equals(setting.trigger, "None")) // None
            {
                result = "Never";
            }
            else if (string.Equals(setting.trigger, "KeyMouseIdleHalf"))
            {
                result = "HalfOfDisplayOffTimer";
            }
            else if (int.TryParse(setting.timer, out var settingTimerStatus)) // Key/mouse idle timer
            {
                // The timer is in seconds. Listed values map to fixed labels, so 300 gives
                // "5mins".
                switch (settingTimerStatus)
                {
                    case 0:
                        result = "AlwaysOn";
                        break;
                    case 30: //  30s
                        result = "30sec";
                        break;
                    case 60: // 1 minute
                        result = "1min";
                        break;
                    case 120: // 2 minutes
                        result = "2mins";
                        break;
                    case 180: // 3 minutes
                        result = "3mins";
                        break;
                    case 300: // 5 minutes
                        result = "5mins";
                        break;
                    case 600: // 10 minutes
                        result = "10mins";
                        break;
                    case 900: // 15 minutes
                        result = "15mins";
                        break;
                    case 1200: // 20 minutes
                        result = "20mins";
                        break;
                    default:
                        // Unlisted whole numbers keep their raw text with a "sec" suffix. For
                        // example, "45" becomes "45sec".
                        result = setting.timer + "sec";
                        break;
                }
            }
            else
            {
                // Text that is not an integer, such as "abc", produces "Unknown timer: abc"
                // instead of throwing.
                result = "Unknown timer: " + setting.timer;
            }

            return result;
        }

        /// <summary>
        /// Only 0 and 1 use the caller's labels. Every other value falls through to the literal
        /// "Off", even if the caller passed different labels.
        /// </summary>
        private static string GetIntValueState(int intval, string trueVal, string falseVal)
        {
            string sValue = "Off";
            if (intval == 0)
            {
                sValue = falseVal;
            }
            if (intval == 1)
            {
                sValue = trueVal;
            }
            return sValue;
        }

        /// <summary>
        /// A null bool produces an empty string, so callers can tell "unknown" apart from either
        /// state.
        /// </summary>
        private static string GetBoolValueState(bool? boolvalue, string trueVal, string falseVal)
        {
            var result = "";

            if (boolvalue == true)
            {
                result = trueVal;
            }
            else if (boolvalue == false)
            {
                result = falseVal;
            }
            return result;
        }

        /// <summary>
        /// Maps the three approach distances to the caller's labels. Null or any other enum value
        /// gives an empty string.
        /// </summary>
        private static string GetApproachDistanceTypeValueState(ApproachDistanceType? value, string nearVal,
            string middleVal, string farVal)
        {
            var result = "";
            if (value == ApproachDistanceType.Near)
            {
                result = nearVal;
            }
            else if (value == ApproachDistanceType.Middle)
            {
                result = middleVal;
            }
            else if (value == ApproachDistanceType.Far)
            {
                result = farVal;
            }

            return result;
        }

        /// <summary>
        /// Same three-way mapping as for approach distance, applied to leave distance. Null or an
        /// unlisted value gives an empty string.
        /// </summary>
        private static string GetPresenceLeaveDistanceTypeValueState(PresenceLeaveDistanceType? value, string nearVal,
            string middleVal, string farVal)
        {
            var result = "";
            if (value == PresenceLeaveDistanceType.Near)
            {
                result = nearVal;
            }
            else if (value == PresenceLeaveDistanceType.Middle)
            {
                result = middleVal;
            }
            else if (value == PresenceLeaveDistanceType.Far)
            {
                result = farVal;
            }

            return result;
        }

        /// <summary>
        /// Maps a wait-time index to a label, and the sensor type decides which label set is used.
        /// </summary>
        private static string GetPresenceLeaveWaitTimeTypeValueState(uint value, string fastVal, string mediumVal,
            string slowVal, SensorType? sensorType)
        {
            var result = "";
            // For the CVD sensor the caller's three labels are ignored and fixed time texts are
            // used. Indexes 0–3 are valid here, and for example 2 gives "30 seconds".
            if (sensorType == SensorType.CVD)
            {
                switch (value)
                {
                    case 0:
                        result = "Immediately";
                        break;
                    case 1:
                        result = "10 seconds";
                        break;
                    case 2:
                        result = "30 seconds";
                        break;
                    case 3:
                        result = "2 minutes";
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // For any other or a null sensor type, only indexes 0–2 map to the caller's
                // labels. Index 3 or higher gives an empty string.
                switch (value)
                {
                    case 0:
                        result = fastVal;
                        break;
                    case 1:
                        result = mediumVal;
                        break;
                    case 2:
                        result = slowVal;
                        break;
                    default:
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Maps a version number to a label by range. For example, 0x5A00 gives "DYTC50" and 0x6100
        /// gives "DYTC60". The exact value 8 or 0x8000–0x8FFF gives "DYTC80". Anything else, such
        /// as 0x7000, gives an empty string.
        /// </summary>
        private static string GetDYTCVersionString(ulong nSupportDYTCVersion)
        {
            var dytcVersion = string.Empty;
            if (nSupportDYTCVersion >= 0x5000UL &&
                nSupportDYTCVersion < 0x6000UL)
            {
                dytcVersion = "DYTC50";
            }
            else if (nSupportDYTCVersion >= 0x6000UL &&
                     nSupportDYTCVersion < 0x7000UL)
            {
                dytcVersion = "DYTC60";
            }
            else if (8UL == nSupportDYTCVersion ||
                     (nSupportDYTCVersion >= 0x8000UL &&
                      nSupportDYTCVersion < 0x9000UL))
            {
                dytcVersion = "DYTC80";
            }

            return dytcVersion;
        }
        /// <summary>
        /// Reads the third dot-separated part of the OS version as a build number and keeps
        /// dividing it by 10 until it is 100 or less. The result is then compared with 21.
        /// </summary>
        private static bool IsNewWindowsOS()
        {
            bool osIsNewWin = false;
            try
            {
                string osFullVersion = Device.Os.OsFullVersion;
                var osVer = osFullVersion.Split('.');
                if (osVer.Length >= 3)
                {
                    var buildNo = Convert.ToInt64(osVer[2]);
                    while (buildNo > 100) { buildNo /= 10; };
                    // For example, "10.0.22621" reduces to 22 and returns true, while "10.0.19045"
                    // reduces to 19 and returns false. A string with fewer than three parts also
                    // returns false.
                    osIsNewWin = buildNo >= 21;
                }
            }
            catch (Exception)
            {
                // Non-numeric build text or a null version lands here and returns false.
                LogUtil.Logger.Error("Parse OS version fail, set OS as non-Win11 by default.");
                osIsNewWin = false;
            }
            return osIsNewWin;
        }

        /// <summary>
        /// Merges capability lists from each source in a fixed order, skips any source that returns
        /// null, and logs the combined list once.
        /// </summary>
        private static void GetCapabilityMetrics()
        {
            try
            {
                var metricsCapabilityList = new MetricsCapabilityList();

                var machineInfoList = GetMachineInfoMetrics();
                if (machineInfoList != null)
                {
                    metricsCapabilityList.CapabilityList.AddRange(machineInfoList);
                }

                var ideaNotebookCapabilityList = GetIdeaNotebookCapabilityMetrics();
                if (ideaNotebookCapabilityList != null)
                {
                    metricsCapabilityList.CapabilityList.AddRange(ideaNotebookCapabilityList);
                }

                var toolbarInfoList = GetToolbarInfoMetrics();
                if (toolbarInfoList != null)
                {
                    metricsCapabilityList.CapabilityList.AddRange(toolbarInfoList);
                }

                var batteryWidgetInfoList = GetBatteryWidgetInfoMetrics();
                if (batteryWidgetInfoList != null)
                {
                    metricsCapabilityList.CapabilityList.AddRange(batteryWidgetInfoList);
                }

                var dolbyCapabilityList = GetDolbyCapabilityMetrics();
                if (dolbyCapabilityList != null)
                {
                    metricsCapabilityList.CapabilityList.AddRange(dolbyCapabilityList);
                }

                var sVersionsList = GetAllAddinsVersions();
                if (sVersionsList != null)
                {
                    metricsCapabilityList.CapabilityList.AddRange(sVersionsList);
                }

                var ecmCapabilityList = GetECMMetrics();
                if (ecmCapabilityList != null)
                {
                    metricsCapabilityList.CapabilityList.AddRange(ecmCapabilityList);
                }

                var privacyProtectionCapabilityList = GetPrivacyProtectionMetrics();
                if (privacyProtectionCapabilityList != null)
                {
                    metricsCapabilityList.CapabilityList.AddRange(privacyProtectionCapabilityList);
                }

                var cvd_zt_CapabilityList = GetCVDSPZeroTouchMetrics();
                if (cvd_zt_CapabilityList != null)
                {
                    metricsCapabilityList.CapabilityList.AddRange(cvd_zt_CapabilityList);
                }

                // The single LogCapability call comes last. An exception from any source above
                // skips it, so no partial list is logged.
                EventLogger.Instance.LogCapability(metricsCapabilityList);
            }
            catch (Exception ex)
            {
                // Exceptions are only logged at Info level and never passed to the caller.
                LogUtil.Logger.Info("GetCapabilityMetrics Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the audio profile capability list, or null on a null reply, an unavailable
        /// service or a null payload. It has no try/catch, so exceptions reach
        /// GetCapabilityMetrics.
        /// </summary>
        private static List<HeartbeatMetrics.Model.Power.Capability> GetDolbyCapabilityMetrics()
        {
            var Request = new Request
            {
                Contract = "SystemManagement.AudioProfile",
                Command = "Get-CapabilityMetrics"
            };

            var Response = _rpcClient.MakeRequest(Request.ToJson(), null, null);
            LogUtil.Logger.Info($"Response for [{Request.Contract}]: [{Request.Command}]{Environment.NewLine}" +
                  $"request:{Environment.NewLine}{Request.Payload}" +
                  $"response:{Environment.NewLine}{Response}{Environment.NewLine}");

            if (Response != null)
            {
                Int32 rtValue = Serialization<Response>.FromJson(Response).ErrorCode;
                if (IsServiceRPCNotAavailable(rtValue))
                {
                    UpdateCancelLabel(rtValue, nameof(GetDolbyCapabilityMetrics));
                    return null;
                }

                var sResponse = Serialization<Response>.FromJson(Response).Payload;
                if (sResponse != null)
                {
                    // A payload that deserializes to null yields null through the ?. operator
                    // rather than throwing.
                    var responseModel = Newtonsoft.Json.JsonConvert.DeserializeObject<MetricsCapabilityList>(sResponse);
                    return responseModel?.CapabilityList;
                }
            }

            return null;
        }

        /// <summary>
        /// Same flow as GetDolbyCapabilityMetrics, asking the battery management contract for its
        /// capability list. It returns null in the same three cases and leaves exceptions to the
        /// caller.
        /// </summary>
        private static List<HeartbeatMetrics.Model.Power.Capability> GetIdeaNotebookCapabilityMetrics()
        {
            var Request = new Request
            {
                Contract = "SystemManagement.BatteryMgmt",
                Command = "Get-CapabilityMetrics"
            };

            var Response = _rpcClient.MakeRequest(Request.ToJson(), null, null);
            LogUtil.Logger.Info($"Response for [{Request.Contract}]: [{Request.Command}]{Environment.NewLine}" +
                  $"request:{Environment.NewLine}{Request.Payload}" +
                  $"response:{Environment.NewLine}{Response}{Environment.NewLine}");

            if (Response != null)
            {
                Int32 rtValue = Serialization<Response>.FromJson(Response).ErrorCode;
                if (IsServiceRPCNotAavailable(rtValue))
                {
                    UpdateCancelLabel(rtValue, nameof(GetIdeaNotebookCapabilityMetrics));
                    return null;
                }

                var sResponse = Serialization<Response>.FromJson(Response).Payload;
                if (sResponse != null)
                {
                    var responseModel = Newtonsoft.Json.JsonConvert.DeserializeObject<MetricsCapabilityList>(sResponse);
                    return responseModel?.CapabilityList;
                }
            }

            return null;
        }

    }
}
