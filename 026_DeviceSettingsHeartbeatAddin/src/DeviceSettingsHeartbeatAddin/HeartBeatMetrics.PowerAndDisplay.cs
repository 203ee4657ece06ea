/*
 * Collects power, USB-charging, display, eye-care and OLED color settings by querying a service
 * through the shared _rpcClient and recording each reading as a named key and value. Every
 * collector follows one path: build a Request with a contract and command, send its JSON, log both
 * sides, stop through UpdateCancelLabel when IsServiceRPCNotAavailable flags the error code, then
 * deserialize the Payload and record entries through _settingsDictionary.Add or
 * AddItemForVanNBaiying. The collectors write disjoint keys and none reads another's output, so
 * their relative order does not matter. Each collector catches and logs its own exceptions, so a
 * failure drops only that collector's remaining entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Timers;
using System.Management;

using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;

using Evritra.Modern.Contracts.PowerProfile;
using Evritra.Modern.Contracts.Display;
using OLED = Evritra.Modern.Contracts.OLED;
using Evritra.Modern.Contracts.SystemHealth;
using Evritra.Modern.Contracts.SystemUpdate;
using Evritra.Modern.DefaultContracts.Power;
using Evritra.Modern.Addins.Power;
using Evritra.Modern.Interfaces.Power;
using GarneVel.PowerRpcClient;
using GarneVel.SmartSenseRpcClient;
using Newtonsoft.Json;
using Microsoft.Win32;
using EnclosureType = Evritra.VantageService.Utilities.DeviceInformation.Smbios.Model.EnclosureType;
using BrandType = Evritra.VantageService.Utilities.DeviceInformation.Smbios.Model.BrandType;
using Microsoft.SyncDashboard.DeviceContracts;
using System.Linq.Expressions;
using VantageService.Utilities;
using VisionProtectionContract;

namespace DeviceSettingsHeartbeatAddin
{
    public partial class HeartBeatMetrics
    {
        /// <summary>
        /// Records the USB charging mode, charging in battery mode and rapid charging state from
        /// one power-profile query. Which key the main mode lands under depends on the SMBIOS brand
        /// and enclosure, while the other two fields are recorded for any device. Nothing is
        /// recorded when the response, payload, deserialized object or USBChargingModeStatus is
        /// null.
        /// </summary>
        private static void AlwaysOnUSB()
        {
            try
            {
                var poRequest = new Request()
                {
                    Contract = ContractConstants.Get.ContractName,
                    Command = ContractConstants.Get.CommandNameGetUSBChargingMode,
                    Payload = ""
                };

                // The request is serialized to JSON and sent synchronously; the raw JSON string
                // reply is kept as-is so it can be logged before any parsing that might throw.
                var poResponse = _rpcClient.MakeRequest(poRequest.ToJson());
                LogUtil.Logger.Info($"Response for [{poRequest.Contract}]: [{poRequest.Command}]" + Environment.NewLine 
                    + "request:" + Environment.NewLine
                    + poRequest.Payload
                    + "response:" + Environment.NewLine 
                    + poResponse + Environment.NewLine);
                  

                // A null reply records nothing and does not call UpdateCancelLabel, so it is
                // treated differently from a service-unavailable error code.
                if (poResponse != null)
                {
                    int nErrorCode = Response.FromJson(poResponse).ErrorCode;
                    // When the error code marks the service RPC as unavailable, the cancel label
                    // is set with this collector's name and the method leaves before touching the
                    // payload.
                    if (IsServiceRPCNotAavailable(nErrorCode))
                    {
                        UpdateCancelLabel(nErrorCode, "AlwaysOnUSB");
                        return;
                    }
                    // The reply is parsed a second time here to read the Payload; the payload is
                    // itself a JSON string that is deserialized separately below.
                    string poPayload = Response.FromJson(poResponse).Payload;
                    if (poPayload != null)
                    {
                        PowerProfileResponse oPowerProfileReponse = JsonConvert.DeserializeObject<PowerProfileResponse>(poPayload);

                        if (oPowerProfileReponse != null)
                        {
                            // This null check gates all three fields, so a reply with battery-mode
                            // or rapid-charge data but no main mode status records none of them.
                            if (oPowerProfileReponse.USBChargingModeStatus != null)
                            {
                                if (oPowerProfileReponse.USBChargingModeStatus == USBChargingModeStatusType.AlwaysOnEnabled)
                                {
                                    // The charge-from-shutdown mode is recorded only for
                                    // Yoga-branded devices, or Evritra-branded devices with a
                                    // portable enclosure. On other devices nothing is recorded,
                                    // though the battery-mode and rapid-charge fields are still
                                    // checked.
                                    if (DeviceInformation.Device.Smbios.Brand == BrandType.EvritraYoga)
                                    {
                                        AddItemForVanNBaiying("Features.HardwareSettings.Power.AlwaysOnUSB.Mode", "ChargeFromShutdown");
                                    }
                                    else if (DeviceInformation.Device.Smbios.Brand == BrandType.Evritra && DeviceInformation.Device.Smbios.EvritraEnclosureType == EnclosureType.Portable)
                                    {
                                        AddItemForVanNBaiying("Features.HardwareSettings.Power.PowerUse.UsbChargeWhenHibernationAndShutOffCheckBox", "Check");
                                    }
                                }
                                else if (oPowerProfileReponse.USBChargingModeStatus == USBChargingModeStatusType.AlwaysOnDisabled)
                                {
                                    // Uses the same brand and enclosure gate as the enabled case,
                                    // writing the off state under the same two keys.
                                    if (DeviceInformation.Device.Smbios.Brand == BrandType.EvritraYoga)
                                    {
                                        AddItemForVanNBaiying("Features.HardwareSettings.Power.AlwaysOnUSB.Mode", "Off");
                                    }
                                    else if (DeviceInformation.Device.Smbios.Brand == BrandType.Evritra && DeviceInformation.Device.Smbios.EvritraEnclosureType == EnclosureType.Portable)
                                    {
                                        AddItemForVanNBaiying("Features.HardwareSettings.Power.PowerUse.UsbChargeWhenHibernationAndShutOffCheckBox", "Uncheck");
                                    }
                                }

                                // Checked for every brand; a status that is neither of the two
                                // listed values leaves the key unrecorded rather than writing a
                                // default.
                                if (oPowerProfileReponse.USBChargingInBatteryModeStatus == USBChargingInBatteryModeStatusType.ChargingInBatteryModeEnabled)
                                {
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.AlwaysOnUSB.InBatteryMode", "Checked");
                                }
                                else if (oPowerProfileReponse.USBChargingInBatteryModeStatus == USBChargingInBatteryModeStatusType.ChargingInBatteryModeDisabled)
                                {
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.AlwaysOnUSB.InBatteryMode", "Unchecked");
                                }

                                // Rapid charging is compared against the same
                                // USBChargingModeStatusType values as the main mode, so
                                // AlwaysOnEnabled maps to "Check" and AlwaysOnDisabled to
                                // "Uncheck".
                                if (oPowerProfileReponse.USBRapidChargingModeStatus == USBChargingModeStatusType.AlwaysOnEnabled)
                                {                                
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.PowerUse.EnableRapidUsbChargeWhenSystemOnCheckBox", "Check");
                                }
                                else if (oPowerProfileReponse.USBRapidChargingModeStatus == USBChargingModeStatusType.AlwaysOnDisabled)
                                {                            
                                    AddItemForVanNBaiying("Features.HardwareSettings.Power.PowerUse.EnableRapidUsbChargeWhenSystemOnCheckBox", "Uncheck");
                                }

                                LogUtil.Logger.Info($"USBChargingMode: Deserialize success");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a malformed JSON reply, is logged at Info level and
                // swallowed; entries added before the throw stay in place.
                LogUtil.Logger.Info("AlwaysOnUSB Exception: " + ex.Message);
            }

        }


        /// <summary>
        /// Records the name of each enabled power agenda returned by the power-agenda query, all
        /// under one key.
        /// </summary>
        private static void PowerUse()
        {
            try
            {
                Request poRequest = new Request
                {
                    Contract = ContractConstants.Get.ContractName,
                    Command = ContractConstants.Get.CommandNameGetPowerAgenda,
                    Payload = ""
                };

                var poResponse = _rpcClient.MakeRequest(poRequest.ToJson());
                LogUtil.Logger.Info($"Response for [{poRequest.Contract}]: [{poRequest.Command}]" + Environment.NewLine 
                    + "request:" + Environment.NewLine
                    + poRequest.Payload
                    + "response:" + Environment.NewLine 
                    + poResponse + Environment.NewLine);


                if (poResponse != null)
                {
                    int nErrorCode = Response.FromJson(poResponse).ErrorCode;
                    if (IsServiceRPCNotAavailable(nErrorCode))
                    {

                        UpdateCancelLabel(nErrorCode, "PowerUse");
                        return;
                    }
                    string poPayload = Response.FromJson(poResponse).Payload;
                    if (poPayload != null)
                    {                        
                       AllPowerAgendaResponse powerProfileResponse = JsonConvert.DeserializeObject<AllPowerAgendaResponse>(poPayload);

                        // A null agenda list is skipped, but the success message is logged even
                        // when the list is empty and nothing was added.
                        if ( powerProfileResponse != null && powerProfileResponse.AllPowerAgendas != null )
                        {
                            foreach (var item in powerProfileResponse.AllPowerAgendas)
                            {
                                if (item.Enabled == PowerAgendaStatusType.Enabled)
                                {
                                    // Every enabled agenda is added under the same key, so with
                                    // two enabled agendas the result depends on how
                                    // _settingsDictionary handles a repeated key; any exception it
                                    // throws is caught below and ends the loop.
                                    _settingsDictionary.Add("Features.HardwareSettings.Power.PowerAgenda.AgendaActive", item.Name);
                                }
                            }

                            LogUtil.Logger.Info($"PowerUse: Deserialize success");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("PowerUse Exception: " + ex.Message);
            }

        }


        /// <summary>
        /// Records the dynamic screen lock checkbox state taken from the DBConLockEvent field of
        /// the all-power-plans query.
        /// </summary>
        private static void GlobalPowerSettings()
        {
            try
            {
                Request poRequest = new Request
                {
                    Contract = ContractConstants.Get.ContractName,
                    Command = ContractConstants.Get.CommandNameGetAllPowerPlans,
                    Payload = ""
                };

                var poResponse = _rpcClient.MakeRequest(poRequest.ToJson());
                LogUtil.Logger.Info($"Response for [{poRequest.Contract}]: [{poRequest.Command}]" + Environment.NewLine 
                    + "request:" + Environment.NewLine
                    + poRequest.Payload
                    + "response:" + Environment.NewLine 
                    + poResponse + Environment.NewLine);


                if (poResponse != null)
                {
                    int nErrorCode = Response.FromJson(poResponse).ErrorCode;
                    if (IsServiceRPCNotAavailable(nErrorCode))
                    {

                        UpdateCancelLabel(nErrorCode, "GlobalPowerSettings");
                        return;
                    }
                    string poPayload = Response.FromJson(poResponse).Payload;
                    if (poPayload != null)
                    {
                        PowerProfileResponse oPowerProfileResponse = JsonConvert.DeserializeObject<PowerProfileResponse>(poPayload);

                        if (oPowerProfileResponse != null)
                        {
                            // Defaults to "Uncheck", so YesNoType.No and any other value both
                            // record "Uncheck"; only Yes records "Check".
                            string isOn = "Uncheck";

                            if (oPowerProfileResponse.DBConLockEvent == YesNoType.Yes)
                            {
                                isOn = "Check";
                            }
                
                            // Added whenever the payload deserializes to a non-null object, unlike
                            // the other fields in this file, which may be skipped.
                            _settingsDictionary.Add("Features.HardwareSettings.Power.GlobalPowerSettings.DynamicScreenLockCheckBox", isOn);
                            LogUtil.Logger.Info($"Get-PowerPlan: Deserialize success");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("GlobalPowerSettings Exception: " + ex.Message);
            }

        }

        /// <summary>
        /// Sends two queries in order: the display capabilities first, then the display settings.
        /// The capability results are kept in two flags that decide which settings are recorded, so
        /// the capability query must come first.
        /// </summary>
        private static void DisplayCameraAudio()
        {
            try
            {
                Request poRequest = new Request
                {
                    Contract = DisplayContractConstants.Get.ContractName,
                    Command = DisplayContractConstants.Get.CommnadGetCapabilityes,
                    Payload = ""
                };

                var poResponse = _rpcClient.MakeRequest(poRequest.ToJson());
                LogUtil.Logger.Info($"Response for [{poRequest.Contract}]: [{poRequest.Command}]" + Environment.NewLine
                    + "request:" + Environment.NewLine
                    + poRequest.Payload
                    + "response:" + Environment.NewLine
                    + poResponse + Environment.NewLine);

                // Both flags start false, so when the capability query fails or returns nothing
                // the settings query still runs, but neither gated setting is recorded.
                bool hasBrightnessLevelOnLockScreen = false;
                bool checkSwitchCapability = false;
                if (poResponse != null)
                {
                    int nErrorCode = Response.FromJson(poResponse).ErrorCode;
                    if (IsServiceRPCNotAavailable(nErrorCode))
                    {

                        UpdateCancelLabel(nErrorCode, "DisplayCameraAudio");
                        // An unavailable service at this step returns before the settings query is
                        // sent.
                        return;
                    }
                    string poPayload = Response.FromJson(poResponse).Payload;
                    if (poPayload != null)
                    {
                        CapabilityResponse capabilityResponse = JsonConvert.DeserializeObject<CapabilityResponse>(poPayload);

                        if (capabilityResponse != null && capabilityResponse.List != null)
                        {
                            // The brightness capability counts only when its value equals
                            // Boolean.TrueString under EqualCultureIgnoreCase; a missing item or
                            // any other value leaves the flag false.
                            if (capabilityResponse.List.Items.Any(o => (o.key == DisplayContractConstants.Get.ValBrightnessLevelOnLockScreen) && EqualCultureIgnoreCase(o.value, Boolean.TrueString)))
                            {
                                hasBrightnessLevelOnLockScreen = true;
                            }
                            // FirstOrDefault takes the first item with the port-switch key, so any
                            // later duplicates are ignored.
                            var _displaySwitchCapability = capabilityResponse.List.Items.FirstOrDefault(o => (o.key == DisplayContractConstants.Get.ValDisplayPortSwitch));
                            if (_displaySwitchCapability != null)
                            {
                                int modeBitmap;
                                int count = 0;
                                // The value is parsed as a decimal integer bitmap, and each of the
                                // five single-bit flags adds one to the count. For example "5"
                                // sets 0x1 and 0x4, giving a count of 2; "8" gives 1; a
                                // non-numeric value fails TryParse and leaves the count at 0.
                                if (int.TryParse(_displaySwitchCapability.value, out modeBitmap))
                                {
                                    if ((modeBitmap & 0x0001) > 0) { count += 1; }
                                    if ((modeBitmap & 0x0004) > 0) { count += 1; }
                                    if ((modeBitmap & 0x0002) > 0) { count += 1; }
                                    if ((modeBitmap & 0x0008) > 0) { count += 1; }
                                    if ((modeBitmap & 0x0010) > 0) { count += 1; }
                                }
                                // At least two set source bits are needed before the port-switch
                                // setting is recorded, so a value such as "16", with only 0x10
                                // set, disables it.
                                if (count >= 2) {checkSwitchCapability = true; }
                            }
                        }
                    }
                }
                // The same poRequest and poResponse variables are reused for the settings query,
                // so the log below shows this second exchange.
                poRequest = new Request
                {
                    Contract = DisplayContractConstants.Get.ContractName,
                    Command = DisplayContractConstants.Get.CommandNameGetSettings,
                    Payload = ""
                };

                poResponse = _rpcClient.MakeRequest(poRequest.ToJson());
                LogUtil.Logger.Info($"Response for [{poRequest.Contract}]: [{poRequest.Command}]" + Environment.NewLine
                    + "request:" + Environment.NewLine
                    + poRequest.Payload
                    + "response:" + Environment.NewLine
                    + poResponse + Environment.NewLine);

                if (poResponse != null)
                {
                    int nErrorCode = Response.FromJson(poResponse).ErrorCode;
                    if (IsServiceRPCNotAavailable(nErrorCode))
                    {

                        UpdateCancelLabel(nErrorCode, "DisplayCameraAudio");
                        return;
                    }
                    string poPayload = Response.FromJson(poResponse).Payload;
                    if (poPayload != null)
                    {
                        DisplaySettingsResponse displaySettingsResponse = JsonConvert.DeserializeObject<DisplaySettingsResponse>(poPayload);

                        if (displaySettingsResponse != null && displaySettingsResponse.List != null && displaySettingsResponse.List.Items != null)
                        {
                            foreach (var o in displaySettingsResponse.List.Items)
                            {
                                if(o.key == DisplayContractConstants.Get.ValBrightnessLevelOnLockScreen)
                                {
                                    // The brightness value is recorded only when the setting's
                                    // enabled field matches "true" and the capability query
                                    // reported support; the recorded value is the setting's own
                                    // value, not the enabled flag.
                                    if (EqualCultureIgnoreCase(o.enabled, "true"))
                                    {
                                        if (hasBrightnessLevelOnLockScreen)
                                        {
                                            _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.ApplicationBrightnessControl.EnableToggleButton", o.value);
                                        }
                                    }
                                }
                                else if(o.key == DisplayContractConstants.Get.ValDisplayPortSwitch)
                                {
                                    if (checkSwitchCapability)
                                    {
                                        int modeBitmap;
                                        // Preloaded with the raw text so that an unparsable value,
                                        // or a number with none of the five bits set such as "32"
                                        // or "0", is recorded as "Unknown value: " followed by
                                        // that text.
                                        string value = "Unknown value: " + o.value;
                                        if (int.TryParse(o.value, out modeBitmap))
                                        {
                                            // The first matching bit in the order 0x1, 0x4, 0x2,
                                            // 0x8, 0x10 decides the label, so 0x4 outranks 0x2.
                                            // For example "6" (0x2 and 0x4) yields
                                            // "OptionalModule", and "3" (0x1 and 0x2) yields
                                            // "HDMI".
                                            if ((modeBitmap & 0x0001) > 0) { value = "HDMI"; }
                                            else if ((modeBitmap & 0x0004) > 0) { value = "OptionalModule"; }
                                            else if ((modeBitmap & 0x0002) > 0) { value = "Dock"; }
                                            else if ((modeBitmap & 0x0008) > 0) { value = "USBTypeC"; }
                                            else if ((modeBitmap & 0x0010) > 0) { value = "WiGig"; }
                                        }
                                        // Recorded once for each port-switch item present, and
                                        // only when the capability check passed.
                                        _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.DisplayPriorityControl.Mode", value);
                                    }
                                }

                            }
                            LogUtil.Logger.Info($"DisplaySettings: Deserialize success");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("DisplayCameraAudio Exception: " + ex.Message);
            }

        }

        /// <summary>
        /// Reads the eye-care add-in key under HKEY_CURRENT_USER and returns true only when the
        /// upgrade-done value equals 1. A missing key or value gives false, because GetValue falls
        /// back to 0.
        /// </summary>
        private static bool IsECM5X()
        {
            bool isECM5XUpgradeDone = false;
            // The subkey is opened writable and is disposed by the using block once the value has
            // been read.
            using (RegistryKey EyeCareAddinKey = Registry.CurrentUser.OpenSubKey(Helper.REGKEY_SMARTINTERACTADDIN_ADDIN_ECM, true))
            {
                if (EyeCareAddinKey != null)
                {
                    // The cast assumes a DWORD value; a value stored as another type throws
                    // InvalidCastException, which propagates to the caller's catch.
                    isECM5XUpgradeDone = (int)EyeCareAddinKey.GetValue(Helper.regECM5XUpgradeDone, 0) == 1;
                }
            }
            return isECM5XUpgradeDone;
        }

        /// <summary>
        /// Records eye-care settings through the color-temperature contract, choosing the 5.x or
        /// 4.x request shape from IsECM5X. Both branches record nothing unless the reply carries an
        /// "APICapability" item whose value is exactly "True".
        /// </summary>
        private static void EyeCareMode()
        {
            try
            {
                // IsECM5X is called inside this try, so a registry failure is logged by the catch
                // below instead of escaping.
                if (IsECM5X())
                {
                    LogUtil.Logger.Info($"Collect ECM 5.x Metrics");
                    // The 5.x query identifies itself with a single Source setting serialized into
                    // the request payload.
                    var settingsReqBody = new VisionProtectionContract.CTempSettingsRequest()
                    {
                        List = new VisionProtectionContract.SettingList()
                        {
                            Items = new List<VisionProtectionContract.Setting>()
                                {
                                new VisionProtectionContract.Setting{ key = "Source", value = "5.X" },
                                }
                        }
                    };

                     Request poRequest = new Request
                     {
                         Contract = CTempContractConstants.Get.ContractName,
                         Command = CTempContractConstants.Get.CommandNameGetSettings,
                         Payload = JsonConvert.SerializeObject(settingsReqBody)
                     };

                     var poResponse = _rpcClient.MakeRequest(poRequest.ToJson());
                     LogUtil.Logger.Info($"Response for [{poRequest.Contract}]: [{poRequest.Command}]" + Environment.NewLine
                         + "request:" + Environment.NewLine
                         + poRequest.Payload
                         + "response:" + Environment.NewLine
                         + poResponse + Environment.NewLine);

                    if (poResponse != null)
                    {
               
                        int nErrorCode = Response.FromJson(poResponse).ErrorCode;
                        if (IsServiceRPCNotAavailable(nErrorCode))
                        {
                            UpdateCancelLabel(nErrorCode, "EyeCareMode");
                            return;
                        }
                        string poPayload = Response.FromJson(poResponse).Payload;
                        if (poPayload != null)
                        {
                            CTempSettingsResponse CTempSettingsReponse = JsonConvert.DeserializeObject<CTempSettingsResponse>(poPayload);

                            if (CTempSettingsReponse != null && CTempSettingsReponse.List != null && CTempSettingsReponse.List.Items != null)
                            {
                                // The key is matched with exact case, and the value must be
                                // exactly "True" with ordinal comparison, so "true" or a missing
                                // item both end the method without recording anything.
                                int index = CTempSettingsReponse.List.Items.FindIndex(t => t.key == "APICapability");
                                if (index != -1)
                                {
                                    if (CTempSettingsReponse.List.Items[index].value != "True")
                                    {
                                        LogUtil.Logger.Info("ECM: show link, don't send metrics");
                                        return;
                                    }
                                }
                                else
                                {
                                    LogUtil.Logger.Info("ECM: show link, don't send metrics");
                                    return;
                                }
                                // Every item is tested against each key in turn, so a single item
                                // can only match the one key equal to it; values outside the
                                // mapped ranges add nothing.
                                foreach (var o in CTempSettingsReponse.List.Items)
                                {
                                    if (o.key == VisionProtectionContract.CTempContractConstants.Get.VarECMSwitch)
                                    {
                                        // The on or off wording for the eye-care switch comes from
                                        // GetStateValue, given the raw value twice along with the
                                        // two labels.
                                        var value = GetStateValue(o.value, o.value, "On", "Off");
                                        _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.EyeCareToggleButton", value);
                                    }
                                    
                                    if (o.key == VisionProtectionContract.CTempContractConstants.Get.VarColorEffects)
                                    {
                                        // Color effects codes 1 to 4 map to the four named modes;
                                        // any other number, or text that TryToInt32 cannot turn
                                        // into 1 to 4, records no entry.
                                        if (TryToInt32(o.value) == 1)
                                        {
                                            _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.EyeCareModeColorEffects", "Vivid View");
                                        }
                                        else if (TryToInt32(o.value) == 2)
                                        {
                                            _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.EyeCareModeColorEffects", "Vision Care");
                                        }
                                        else if (TryToInt32(o.value) == 3)
                                        {
                                            _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.EyeCareModeColorEffects", "Amber Glow");
                                        }
                                        else if (TryToInt32(o.value) == 4)
                                        {
                                            _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.EyeCareModeColorEffects", "Custom Mode");
                                        }
                                    }
                                    
                                    // The custom color temperature is recorded as the raw string,
                                    // whatever value is selected in the color effects setting.
                                    if (o.key == VisionProtectionContract.CTempContractConstants.Get.VarCustomModeCT)
                                    {
                                        _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.EyeCareModeCustomModeTemperature", o.value);
                                    }

                                    // Only codes 1 and 2 are mapped, to "Always Mode" and
                                    // "Nighttime Mode"; any other schedule value is dropped.
                                    if (o.key == VisionProtectionContract.CTempContractConstants.Get.VarScheduleMode)
                                    {
                                        if (TryToInt32(o.value) == 1)
                                        {
                                            _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.EyeCareModeScheduleMode", "Always Mode");
                                        }
                                        else if (TryToInt32(o.value) == 2)
                                        {
                                            _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.EyeCareModeScheduleMode", "Nighttime Mode");
                                        }
                                    }   
                                }
                                LogUtil.Logger.Info($"ECM: Deserialize success");
                            }
                        }
                    }

                }
                else
                {
                    LogUtil.Logger.Info($"Collect ECM 4.x Metrics");
                    // The 4.x query sends an OS version setting together with an ApiCapability
                    // setting of "False"; the reply is still required to report "APICapability" as
                    // "True" below.
                    var settingsReqBody = new VisionProtectionContract.CTempSettingsRequest()
                    {
                        List = new VisionProtectionContract.SettingList()
                        {
                            Items = new List<VisionProtectionContract.Setting>()
                                {
                                new VisionProtectionContract.Setting{ key = VisionProtectionContract.CTempContractConstants.Get.VarOsVersion, value = "10.0.17134" },
                                new VisionProtectionContract.Setting{ key = "ApiCapability", value = "False"}
                                }
                        }
                    };

                    Request poRequest = new Request
                    {
                        Contract = CTempContractConstants.Get.ContractName,
                        Command = CTempContractConstants.Get.CommandNameGetSettings,
                        Payload = JsonConvert.SerializeObject(settingsReqBody)
                    };

                    var poResponse = _rpcClient.MakeRequest(poRequest.ToJson());
                    LogUtil.Logger.Info($"Response for [{poRequest.Contract}]: [{poRequest.Command}]" + Environment.NewLine
                        + "request:" + Environment.NewLine
                        + poRequest.Payload
                        + "response:" + Environment.NewLine
                        + poResponse + Environment.NewLine);

                    if (poResponse != null)
                    {
                        int nErrorCode = Response.FromJson(poResponse).ErrorCode;
                        if (IsServiceRPCNotAavailable(nErrorCode))
                        {
                            UpdateCancelLabel(nErrorCode, "EyeCareMode");
                            return;
                        }
                        string poPayload = Response.FromJson(poResponse).Payload;
                        if (poPayload != null)
                        {
                            CTempSettingsResponse CTempSettingsReponse = JsonConvert.DeserializeObject<CTempSettingsResponse>(poPayload);

                            if (CTempSettingsReponse != null && CTempSettingsReponse.List != null && CTempSettingsReponse.List.Items != null)
                            {
                                // The capability gate repeats the 5.x rule: exact key and exact
                                // "True" value, otherwise the method returns early.
                                int index = CTempSettingsReponse.List.Items.FindIndex(t => t.key == "APICapability");
                                if (index != -1)
                                {
                                    if (CTempSettingsReponse.List.Items[index].value != "True")
                                    {
                                        LogUtil.Logger.Info("ECM: show link, don't send metrics");
                                        return;
                                    }
                                }
                                else
                                {
                                    LogUtil.Logger.Info("ECM: show link, don't send metrics");
                                    return;
                                }
                                foreach (var o in CTempSettingsReponse.List.Items)
                                {
                                    // The 4.x reply records only the switch state and the raw
                                    // color temperature slider value; the else-if means a single
                                    // item feeds at most one of them.
                                    if (o.key == VisionProtectionContract.CTempContractConstants.Get.VarEyeModeState)
                                    {
                                        var value = GetStateValue(o.value, o.value, "On", "Off");
                                        _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.EyeCareToggleButton", value);
                                    }
                                    else if (o.key == VisionProtectionContract.CTempContractConstants.Get.VarColorTemperature)
                                    {
                                        _settingsDictionary.Add("Features.HardwareSettings.DisplayCameraAudio.EyeCareSliderBar", o.value);
                                    }
                                }
                                LogUtil.Logger.Info($"ECM: Deserialize success");
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("EyeCareMode Exception: " + ex.Message);
            }

        }

        /// <summary>
        /// Records the OLED color profile and the three dimmer timer settings from the OLED display
        /// settings query, writing each through AddItemForVanNBaiying.
        /// </summary>
        private static void ColorSettings()
        {
            try
            {
                Request poRequest = new Request
                {
                    Contract = OLED.OLEDContractConstants.Get.ContractName,
                    Command = OLED.OLEDContractConstants.Get.CommandNameGetDisplaySettings,
                    Payload = ""
                };


                var poResponse = _rpcClient.MakeRequest(poRequest.ToJson());
                LogUtil.Logger.Info($"Response for [{poRequest.Contract}]: [{poRequest.Command}]" + Environment.NewLine
                    + "request:" + Environment.NewLine
                    + poRequest.Payload
                    + "response:" + Environment.NewLine
                    + poResponse + Environment.NewLine);


                if (poResponse != null)
                {
                    int nErrorCode = Response.FromJson(poResponse).ErrorCode;
                    if (IsServiceRPCNotAavailable(nErrorCode))
                    {

                        UpdateCancelLabel(nErrorCode, "ColorSettings");
                        return;
                    }
                    string poPayload = Response.FromJson(poResponse).Payload;
                    if (poPayload != null)
                    {
                        OLED.DisplaySettingsResponse oledDisplaySettingsReponse = JsonConvert.DeserializeObject<OLED.DisplaySettingsResponse>(poPayload);

                        if (oledDisplaySettingsReponse != null && oledDisplaySettingsReponse.List != null && oledDisplaySettingsReponse.List.Items != null)
                        {
                            foreach (var item in oledDisplaySettingsReponse.List.Items)
                            {
                                // Item keys are compared with exact case; unrecognized keys are
                                // ignored.
                                if (item.key == "SelectedColorProfile")
                                {
                                    OLED.ModeID id = OLED.ModeID.NONE;
                                    string mValue = "Unknown Mode id: " + item.value;
                                    // Enum.TryParse matches member names with case sensitivity and
                                    // also accepts numeric strings. A failed parse keeps "Unknown
                                    // Mode id: " followed by the raw value.
                                    if (Enum.TryParse(item.value, out id))
                                    {
                                        switch (id)
                                        {
                                            case OLED.ModeID.NONE: { mValue = "Native"; break; }
                                            case OLED.ModeID.STANDARD: { mValue = "Standard"; break; }
                                            case OLED.ModeID.PHOTOPRO: { mValue = "PhotoPro"; break; }
                                            case OLED.ModeID.CINEMA: { mValue = "MoviePro"; break; }
                                            case OLED.ModeID.OFFICE: { mValue = "BlueLightCutForOffice"; break; }
                                            case OLED.ModeID.EREADER: { mValue = "BlueLightCutForReading"; break; }
                                            case OLED.ModeID.CUSTOM: { mValue = "Custom"; break; }
                                            // A numeric string that matches no member still
                                            // parses, lands here, and ToString returns the number
                                            // itself; a parsed member with no label above is
                                            // recorded by its member name.
                                            default: { mValue = id.ToString(); break; }
                                        }
                                    }
                                    AddItemForVanNBaiying("Features.HardwareSettings.DisplayCameraAudio.ColorSettings.Mode", mValue);
                                }
                                else if (item.key == "TaskbarDimmer")
                                {
                                    // The dimmer value recorded is whatever GetSettingTimerValue
                                    // returns for the whole item; the taskbar, background and
                                    // display dimmers each go to their own key.
                                    var value = GetSettingTimerValue(item);
                                    AddItemForVanNBaiying("Features.HardwareSettings.DisplayCameraAudio.OLEDPowerSettings.TaskBarDimComboBox", value);
                                }
                                else if (item.key == "BackgroundDimmer")
                                {
                                    var value = GetSettingTimerValue(item);
                                    AddItemForVanNBaiying("Features.HardwareSettings.DisplayCameraAudio.OLEDPowerSettings.BackgroundDimComboBox", value);
                                }
                                else if (item.key == "DisplayDimmer")
                                {
                                    var value = GetSettingTimerValue(item);
                                    AddItemForVanNBaiying("Features.HardwareSettings.DisplayCameraAudio.OLEDPowerSettings.DisplayDimComboBox", value);
                                }
                            }
                            LogUtil.Logger.Info($"OLED: Deserialize success");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("ColorSettings Exception: " + ex.Message);
            }
        }



    }
}
