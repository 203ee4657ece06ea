/*
 * Collects device-settings heartbeat metrics by querying feature providers over RPC and sends them
 * as key/value dictionaries to one or more metrics targets. CheckMetricsStatus takes _MetricsLock
 * and first runs MetricsCollection. That method resets the shared dictionaries and a cancel label,
 * then runs feature probes in waves of parallel tasks that all add to _settingsDictionary. An RPC
 * error code from 1700 to 2000 sets the label, which skips later waves and the MetricsApp.Vantage
 * send. Later collectors are switched off only when a device-filter "calc" request returns false.
 * The battery big-data cycle is kept in the current user's registry as seconds since 1970.
 */
using System;
using System.Collections.Generic;
using Evritra.PackageManagement.Contracts;
using GarneVel;
using DeviceSettingsHeartbeatAddin.Serialization;
using static DeviceSettingsHeartbeatAddin.Services.EventLogger;
using System.Management;
using Evritra.VantageService.Utilities; //Logger
using System.Threading;
using Microsoft.Win32;
using System.ComponentModel;
using Newtonsoft.Json;
using DeviceSettingsHeartbeatAddin.Model;
using System.Threading.Tasks;
using DeviceSettingsHeartbeatAddin.Model.SEMetrics;
using Evritra.DeviceFilter.Settings;
using Evritra.PowerRpcClient;
using CalmeZo.ContractHandlers;

namespace DeviceSettingsHeartbeatAddin
{
    public partial class HeartBeatMetrics
    {
        /// <summary>
        /// Entry point for one heartbeat run, with the three flags passed straight through to the
        /// collectors. The lock keeps two runs from interleaving their resets and additions on the
        /// shared static dictionaries and the cancel label. MetricsCollection and
        /// CollectSEFeaturesMetrics catch their own exceptions, so they don't stop the collectors
        /// after them. Anything that does escape ends the sequence, and only its stack trace is
        /// logged.
        /// </summary>
        internal static void CheckMetricsStatus(bool bSendVanMetrics, bool bSendBaiyingMetrics, bool bCheckCap)
        {
            try
            {
                LogUtil.Logger.Info($"CheckMetricsStatus Entry, bSendVanMetrics is: {bSendVanMetrics} bSendBaiyingMetrics is: {bSendBaiyingMetrics}, bCheckCap is: {bCheckCap}");
                // Order matters: MetricsCollection must run first. It stores _bSendVanMetrics and
                // _bSendBaiyingMetrics and clears _baiyingSettingsDic, and
                // CollectSEFeaturesMetrics then reads those flags and fills that dictionary.
                lock (_MetricsLock)
                {
                    MetricsCollection(bSendVanMetrics, bSendBaiyingMetrics, bCheckCap);
                    CollectSEFeaturesMetrics();
                    CollectSmartFeatureMetrics();
                    CollectBatteryBigDataMetrics(bSendVanMetrics, bSendBaiyingMetrics);
                    CollectUserEngagementData(bSendVanMetrics, bSendBaiyingMetrics);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("CheckMetricsStatus" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Inclusive range check. For example, 1700 and 2000 return true, while 1699, 2001 and 0
        /// (success) return false. Callers treat a true result as "service RPC unavailable" and
        /// cancel the remaining collection.
        /// </summary>
        private static bool IsServiceRPCNotAavailable(int errorcode)
        {
            return errorcode >= 1700 && errorcode <= 2000;
        }

        //errorcode: reserve for the debug
        private static void UpdateCancelLabel(int errorcode, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "")
        {
            // The compiler fills functionName with the calling method's name, such as
            // EvritraMachineFixAddinTask, so the log shows which probe triggered cancellation.
            LogUtil.Logger.Info($"UpdateCancelLabel -> Function Name: {functionName}, errorcode: {errorcode}");
            // Sets the label only from 0 to 1, so repeated calls from parallel tasks are harmless.
            // MetricsCollection resets it to 0 at the start of each run.
            Interlocked.CompareExchange(ref _cancelCollectionTaskLabel, 1, 0);
        }


        /// <summary>
        /// Runs one full settings collection. It resets the per-run state, runs the device-info
        /// step, then runs up to four waves of tasks, and finally sends _settingsDictionary to
        /// MetricsApp.Vantage when bSendVanMetrics is set and nothing cancelled the run. bCheckCap
        /// is only logged here. Each wave starts only while _cancelCollectionTaskLabel is still 0.
        /// </summary>
        private static void MetricsCollection(bool bSendVanMetrics, bool bSendBaiyingMetrics, bool bCheckCap)
        {
            try
            {
                LogUtil.Logger.Info($"MetricsCollection Entry, bSendVanMetrics is: {bSendVanMetrics} bSendBaiyingMetrics is: {bSendBaiyingMetrics}, bCheckCap is: {bCheckCap}");
                // bSendVanMetrics is true, metrics will be send by Vantage and Metrics included both SE and Vantage
                // bSendBaiyingMetrics is true, metrics will be send by Baiying and metrics scope is SE
                // If both of them are false, then nothing needs to be sent.
                _bSendVanMetrics = bSendVanMetrics;
                // The flags are kept in static fields because CollectSEFeaturesMetrics reads them
                // later in the same locked run instead of taking parameters.
                _bSendBaiyingMetrics = bSendBaiyingMetrics;
                // The label is reset before any probe runs so that a cancel from the previous run
                // does not carry over. Interlocked is used because probes on worker threads set it
                // through CompareExchange in UpdateCancelLabel.
                Interlocked.Exchange(ref _cancelCollectionTaskLabel, 0);
                // Both dictionaries are emptied so that entries from the previous run are not
                // resent and re-adding the same keys starts from a clean set.
                _settingsDictionary.Clear();
                _baiyingSettingsDic.Clear();
                // This marker entry goes in first, so even a run whose probes add nothing still
                // sends this key to MetricsApp.Vantage.
                _settingsDictionary.Add("HeartBeatAddin", "Enable");

                // A fresh source with a 300-second timeout is created for each run. The using
                // block below disposes it once the waves end.
                _CancelTokenSrc = new CancellationTokenSource(TimeSpan.FromSeconds(300));

                using (_CancelTokenSrc)
                {
                    // Get all the dependent capability results in the first step
                    GetDeviceInfoAndFilter();

                    // Each gate is checked only between waves, so a wave that has started runs to
                    // completion even if one of its tasks sets the label. For example, if a probe
                    // in the power task gets error 1722, the audio and display tasks still finish,
                    // but wave three, the productivity task and the send are skipped.
                    if (_cancelCollectionTaskLabel == 0)
                    {
                        // Tasks in a wave run concurrently and all add to the shared
                        // _settingsDictionary. If any task throws, Task.WaitAll waits for the rest
                        // and then throws an AggregateException. The catch below handles it, so
                        // the later waves and the send are skipped and only the exception message
                        // is logged.
                        Task.WaitAll(Task.Factory.StartNew(() => IdeaNotebookAddinTask()),
                                     Task.Factory.StartNew(() => SmartInteractAddinTask()));
                    }

                    if (_cancelCollectionTaskLabel == 0)
                    {
                        // Second wave: power, audio and display probes, started only after both
                        // first-wave tasks have finished.
                        Task.WaitAll(Task.Factory.StartNew(() => PowerPageFeatureTask()),
                                     Task.Factory.StartNew(() => AudioFeatureTask()),
                                     Task.Factory.StartNew(() => DisplayFeatureTask()));
                    }

                    if (_cancelCollectionTaskLabel == 0)
                    {
                        // Third wave of six tasks. GestureFeatureTask and
                        // PrivacyProtectionFeatureTask only write a log line.
                        Task.WaitAll(Task.Factory.StartNew(() => InputFeatureTask()),
                                     Task.Factory.StartNew(() => GestureFeatureTask()),
                                     Task.Factory.StartNew(() => WidgetFeatureTask()),
                                     Task.Factory.StartNew(() => PrivacyProtectionFeatureTask()),
                                     Task.Factory.StartNew(() => EvritraMachineFixAddinTask()),
                                     Task.Factory.StartNew(() => OthersFeatureTask()));
                    }

                    // The productivity condition is evaluated whatever the label's value. The
                    // inner label check is what keeps the task from running after a cancel.
                    if (ProductivityDataCollectionCondition())
                    {
                        LogUtil.Logger.Info("Productivity data collection condition match");
                        if (_cancelCollectionTaskLabel == 0)
                        {
                            // A single task still goes through Task.WaitAll, so its exceptions
                            // reach the outer catch the same way as the other waves.
                            Task.WaitAll(Task.Factory.StartNew(() => AdvancedDeviceSettingsFeatureTask()));
                        }
                    }
                }


                // Send Metrics out if the previous tasks are not aborted.
                if (_cancelCollectionTaskLabel == 0)
                {
                    // Only the MetricsApp.Vantage send happens here. Entries gathered for
                    // MetricsApp.Baiying go out later, from CollectSEFeaturesMetrics.
                    if (bSendVanMetrics)
                    {
                        SendSettingsMetrics(ref _settingsDictionary, MetricsApp.Vantage);
                        LogUtil.Logger.Info("Finish sending Vantage Metrics");
                    }
                }
                else
                {
                    // This branch runs whenever the label was set by any caller of
                    // UpdateCancelLabel, which is only reached for the 1700–2000 error range.
                    LogUtil.Logger.Info("Skip Metrics send. Vantage Service RPC is not available!");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, without a stack trace. Any exception raised before
                // the send, including one from a wave, means nothing is sent for
                // MetricsApp.Vantage in this run.
                LogUtil.Logger.Info("Collection failed:" + ex.Message);
            }
        }

        /// <summary>
        /// First-wave task. Its probes run one after another on a single worker thread, so a slow
        /// probe delays the rest of this task but not SmartInteractAddinTask running beside it.
        /// </summary>
        private static void IdeaNotebookAddinTask()
        {
            IdeaConservationModeNExpressCharge();
            BatteryTemporaryMode();
            AlwaysOnUSB();
            PowerUse();
            GlobalPowerSettings();
            KeyboardBacklight();
            IdeaFnLock();
            IdeaKeyboardTopRow();
            IdeaIntelligentCooling();
            IdeaBatteryNightCharge();
        }

        /// <summary>
        /// First-wave sibling task. PrivacyProtection is probed here, which is why the third-wave
        /// PrivacyProtectionFeatureTask only logs.
        /// </summary>
        private static void SmartInteractAddinTask()
        {
            EyeCareMode();
            ZeroTouch();
            PrivacyProtection();
            IdeaSmartGesture();
            PrecisionTouchPad();
            GetCapabilityMetrics();
        }

        /// <summary>
        /// Second-wave task for battery, power-mode, cooling and boot settings, run in this fixed
        /// order.
        /// </summary>
        private static void PowerPageFeatureTask()
        {
            ThinkBatteryInformation();
            ThinkPowerPerformance();
            IntelligentCooling();
            IntelligentCoolingEx();
            FlipToBoot();
        }

        private static void AudioFeatureTask()
        {
            SmartEngineNoiseCancelling();
            SmartEngineEarphoneTWS();
            // The Dolby settings are read only when EvritraCleanSoundSettings returns false, so at
            // most one of the two audio-processing sources is probed in a run.
            if (!EvritraCleanSoundSettings())
            {
                DolbySettings();
            }
            MicrophoneSettings();
        }

        /// <summary>
        /// Second-wave task for display, camera, color and sensing settings.
        /// </summary>
        private static void DisplayFeatureTask()
        {
            DisplayCameraAudio();
            ColorSettings();
            IntelligentSensing();
            SuperResolution();
            DynamicGup();
        }

        /// <summary>
        /// Third-wave task for hotkey, OSD and keyboard-function settings.
        /// </summary>
        private static void InputFeatureTask()
        {
            IdeaDeviceInfoHotKey();
            IdeaUserDefinedKey();
            IdeaOsdIntegration();
            IdeaFnCtrlSwap();
            ThinkKBDManagerFunction();
        }

        private static void GestureFeatureTask()
        {
            LogUtil.Logger.Info("PrivacyProtection called by SmartInteractAddinTask. Skip this task!");
        }

        private static void WidgetFeatureTask()
        {
            // Both widget probes run in sequence on this third-wave task.
            EvritraBatteryGauge();

            EvritraBatteryWidget();
        }

        private static void PrivacyProtectionFeatureTask()
        {
            // The PrivacyProtection probe already runs in SmartInteractAddinTask during wave one,
            // so this task only logs.
            LogUtil.Logger.Info("PrivacyProtection called by SmartInteractAddinTask. Skip this task!");
        }

        /// <summary>
        /// Runs only when ProductivityDataCollectionCondition returns true and no earlier wave
        /// cancelled the run.
        /// </summary>
        private static void AdvancedDeviceSettingsFeatureTask()
        {
            Productivity_GetBIOSAssisFeature();
            Productivity_GetGPUMode();
            Productivity_GetIOControlStatus();
        }

        /// <summary>
        /// Self-healing metrics. First asks for the capability. If the RPC is unavailable, it sets
        /// the cancel label and adds nothing. Otherwise it records Supported or NotSupported and,
        /// only when supported, adds the feature list, the toggle state and the results of three
        /// more status checks. A null response or null payload leaves the method without adding any
        /// key.
        /// </summary>
        private static void EvritraMachineFixAddinTask()
        {
            //Get capability
            Request request = new Request
            {
                Contract = CalmeZo.ContractHandlers.UserContractConstants.Get.ContractName,
                Command = CalmeZo.ContractHandlers.UserContractConstants.Get.CommandNameGetCapability,
                Payload = ""
            };
            string responseStr = _rpcClient.MakeRequest(request.ToJson());
            LogUtil.Logger.Info($"Response for [{request.Contract}]: [{request.Command}]{Environment.NewLine}" + "request:" + $"{Environment.NewLine}" + $"{request.Payload}" + "response:" + $"{Environment.NewLine}" + $"{responseStr}" + $"{Environment.NewLine}");
                  
            if (responseStr != null)
            {
                // The response is parsed before the payload is used, so an error in the 1700–2000
                // range cancels the later waves and returns before any self-healing key is added.
                int errorCode = Response.FromJson(responseStr).ErrorCode;
                if (IsServiceRPCNotAavailable(errorCode))
                {
                    UpdateCancelLabel(errorCode);
                    return;
                }
                string responsePayload = Response.FromJson(responseStr).Payload;
                if (responsePayload != null)
                {
                    MFCapabilities mf = JsonConvert.DeserializeObject<MFCapabilities>(responsePayload);

                    //1 means the capability status is supported
                    bool status = (mf?.Status ?? 0) == 1;
                    // status is false both when deserialization yields null and when Status is
                    // anything but 1. The Capability key is recorded either way, but the keys
                    // after it are only added when status is true.
                    _settingsDictionary.Add("Features.HardwareSettings.SupportService.SelfHealing.Capability", status ? "Supported" : "NotSupported");

                    if (!status)
                    {
                        return;
                    }

                    string featureList = string.Empty;
                    if (mf != null && mf.SupportedFeatures != null)
                    {
                        // For example, SupportedFeatures of ["a","b"] gives featureList "a,b". A
                        // null list or null mf leaves it empty.
                        featureList = string.Join(",", mf.SupportedFeatures);
                    }

                    string seFeatureList;
                    // Besides filling seFeatureList, this call can set the cancel label when the
                    // SE contract reports RPC unavailable. This task still continues, but later
                    // waves and the send are then skipped.
                    bool seCapability = GetSESmartDiagnosisCapability(out seFeatureList);
                    if ( !string.IsNullOrWhiteSpace(featureList) || !string.IsNullOrWhiteSpace(seFeatureList) )
                    {
                        // The two lists are joined with a comma whatever their contents. For
                        // example, "a,b" and "" give "a,b,", and "" and "x" give ",x". The key is
                        // omitted only when both are blank.
                        string allfeatures = featureList + "," + seFeatureList;
                        _settingsDictionary.Add("Features.HardwareSettings.SupportService.SelfHealing.FeatureList", allfeatures);
                    }
                    // toggle button status
                    request = new Request
                    {
                        Contract = CalmeZo.ContractHandlers.UserContractConstants.Get.ContractName,
                        Command = CalmeZo.ContractHandlers.UserContractConstants.Get.CommandNameGetMachineFixFeature,
                        Payload = ""
                    };
                    responseStr = _rpcClient.MakeRequest(request.ToJson());
                    // A null response or a blank payload means the EnableToggleButton key is not
                    // added. The error code of this second request is not checked.
                    string responsePayload2 = responseStr != null ? Response.FromJson(responseStr).Payload : null;
                    if (!String.IsNullOrWhiteSpace(responsePayload2))
                    {
                        VelleDex.ContractHandlers.FeatureSetInfo obj2 = JsonConvert.DeserializeObject<VelleDex.ContractHandlers.FeatureSetInfo>(responsePayload2);
                        if (obj2 != null)
                        {
                            // Enable equal to 1 maps to "Enable". Any other value, including 0,
                            // maps to "Disable".
                            _settingsDictionary.Add("Features.HardwareSettings.SupportService.SelfHealing.EnableToggleButton", obj2.Enable == 1 ? "Enable" : "Disable");
                        }
                    }

                    // These three checks run only after a supported capability with a non-null
                    // payload. Each makes its own RPC call and adds its own keys.
                    CheckConsumerDeviceStatus();
                    CheckSESmartDiagnosisStatus();
                    CheckSHFoldButtonStatus();
                }
            }
        }


        /// <summary>
        /// Reads the notice-policy list and reports one checkbox key per matching category. A
        /// policy matches when its Name equals the fixed GUID string, ignoring case. NotifyLevel 1
        /// maps to "Check" and any other value to "UnCheck". A null response, blank payload or null
        /// list adds no keys and no defaults.
        /// </summary>
        private static void CheckConsumerDeviceStatus()
        {
            // GetNoticePolicy
            Request request = new Request
            {
                Contract = CalmeZo.ContractHandlers.UserContractConstants.Get.ContractName,
                Command = CalmeZo.ContractHandlers.UserContractConstants.Get.CommandNameGetAppNoticePolicy,
                Payload = ""
            };
            var responseStr = _rpcClient.MakeRequest(request.ToJson());
            LogUtil.Logger.Info($"SelfHealing Response for [{request.Contract}]: [{request.Command}]{Environment.NewLine}" + "request:" + $"{Environment.NewLine}" + $"{request.Payload}" + "response:" + $"{Environment.NewLine}" + $"{responseStr}" + $"{Environment.NewLine}");

            var payload = responseStr != null ? Response.FromJson(responseStr).Payload : null;
            if (!string.IsNullOrWhiteSpace(payload))
            {
                var policyList = JsonConvert.DeserializeObject<List<VelleDex.ContractHandlers.NoticePolicy>>(payload);
                if (policyList != null)
                {
                    // i counts matched categories for the GUID. Policies with that name but
                    // another category are not counted and add nothing.
                    int i = 0;
                    string mfMetricsName = "{74484FDC-8A1D-4059-A8DE-859C2F75C9E0}";
                    foreach (var policy in policyList)
                    {
                        // Machine fix addin, 74484FDC-8A1D-4059-A8DE-859C2F75C9E0 
                        if (EqualOrdinalIgnoreCase(policy.Name, mfMetricsName) )
                        {
                            if (EqualOrdinalIgnoreCase(policy.Category, "applications"))
                            {
                                ++i;
                                _settingsDictionary.Add("Features.HardwareSettings.SupportService.SelfHealing.ApplicationsCheckbox", policy.NotifyLevel == 1 ? "Check" : "UnCheck");
                            }
                            else if (EqualOrdinalIgnoreCase(policy.Category, "drivers"))
                            {
                                ++i;
                                _settingsDictionary.Add("Features.HardwareSettings.SupportService.SelfHealing.DriversCheckbox", policy.NotifyLevel == 1 ? "Check" : "UnCheck");
                            }
                            else if (EqualOrdinalIgnoreCase(policy.Category, "services"))
                            {
                                ++i;
                                _settingsDictionary.Add("Features.HardwareSettings.SupportService.SelfHealing.ServicesCheckbox", policy.NotifyLevel == 1 ? "Check" : "UnCheck");
                            }
                            // For example, with policies [applications, drivers, services, …] all
                            // under the GUID, the method returns after the third match and skips
                            // the rest of the list.
                            if (i >= 3) return;
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Same pattern as CheckConsumerDeviceStatus, but against the SE diagnosis contract and its
        /// three categories: SystemBlueScreen, DefaultAppSwitch and NetworkConnectivityIssues. Each
        /// matching category adds one checkbox key, and a missing or empty response adds none.
        /// </summary>
        private static void CheckSESmartDiagnosisStatus()
        {
            // GetNoticePolicy
            Request request = new Request
            {
                Contract = "Vantage.SEDiagnosisAddin",
                Command = "SE.Diagnosis.Features.Get",
                Payload = ""
            };
            var responseStr = _rpcClient.MakeRequest(request.ToJson());
            LogUtil.Logger.Info($"SE SelfHealing Response for [{request.Contract}]: [{request.Command}]{Environment.NewLine}" + "request:" + $"{Environment.NewLine}" + $"{request.Payload}" + "response:" + $"{Environment.NewLine}" + $"{responseStr}" + $"{Environment.NewLine}");

            var payload = responseStr != null ? Response.FromJson(responseStr).Payload : null;
            if (!string.IsNullOrWhiteSpace(payload))
            {
                var policyList = JsonConvert.DeserializeObject<List<VelleDex.ContractHandlers.NoticePolicy>>(payload);
                if (policyList != null)
                {
                    int i = 0;
                    string seMetricsName = "{74484FDC-8A1D-4059-A8DE-859C2F75C9E0}";
                    foreach (var policy in policyList)
                    {
                        if (EqualOrdinalIgnoreCase(policy.Name, seMetricsName))
                        {
                            if (EqualOrdinalIgnoreCase(policy.Category, "SystemBlueScreen"))
                            {
                                ++i;
                                _settingsDictionary.Add("Features.HardwareSettings.SupportService.SelfHealing.SESystemBlueScreenCheckbox", policy.NotifyLevel == 1 ? "Check" : "UnCheck");
                            }
                            else if (EqualOrdinalIgnoreCase(policy.Category, "DefaultAppSwitch"))
                            {
                                ++i;
                                _settingsDictionary.Add("Features.HardwareSettings.SupportService.SelfHealing.SEDefaultAppSwitchCheckbox", policy.NotifyLevel == 1 ? "Check" : "UnCheck");
                            }
                            else if (EqualOrdinalIgnoreCase(policy.Category, "NetworkConnectivityIssues"))
                            {
                                ++i;
                                _settingsDictionary.Add("Features.HardwareSettings.SupportService.SelfHealing.SENetworkConnectivityIssuesCheckbox", policy.NotifyLevel == 1 ? "Check" : "UnCheck");
                            }

                            // Returns once the three categories have been counted, leaving any
                            // later policies unread.
                            if (i >= 3) return;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Reports the fold state of two self-healing sections. Unlike the policy checks, both keys
        /// are always added. Both flags start false, so a missing response, blank payload or absent
        /// feature yields "UnFold". A FeatureValue of exactly "0" maps to "Fold".
        /// </summary>
        private static void CheckSHFoldButtonStatus()
        {
            bool stillUnknown = false;
            bool wasBeenHere = false;

            // GetFeatureStatus
            Request request = new Request
            {
                Contract = CalmeZo.ContractHandlers.UserContractConstants.Get.ContractName,
                Command = CalmeZo.ContractHandlers.UserContractConstants.Get.CommandNameGetFeatureStatus,
                Payload = ""
            };
            var responseStr = _rpcClient.MakeRequest(request.ToJson());
            LogUtil.Logger.Info($"SH folder response for [{request.Contract}]: [{request.Command}]{Environment.NewLine}" + "request:" + $"{Environment.NewLine}" + $"{request.Payload}" + "response:" + $"{Environment.NewLine}" + $"{responseStr}" + $"{Environment.NewLine}");

            var payload = responseStr != null ? Response.FromJson(responseStr).Payload : null;
            if (!string.IsNullOrWhiteSpace(payload))
            {
                var policyList = JsonConvert.DeserializeObject<List<VelleDex.ContractHandlers.FeatureStatusInfo>>(payload);
                if (policyList != null)
                {
                    int i = 0;
                    foreach (var featureStatusInfo in policyList)
                    {
                        if (EqualOrdinalIgnoreCase(featureStatusInfo.FeatureName, "recentIssues"))
                        {
                            ++i;
                            // The comparison is ordinal and exact. For example, "0" gives Fold,
                            // while "1", " 0" or null give UnFold.
                            stillUnknown = featureStatusInfo.FeatureValue == "0";
                        }
                        else if (EqualOrdinalIgnoreCase(featureStatusInfo.FeatureName, "howItWorks"))
                        {
                            ++i;
                            wasBeenHere = featureStatusInfo.FeatureValue == "0";
                        }

                        // i counts every match, not distinct names. For example, [recentIssues,
                        // recentIssues, howItWorks] stops after the second entry and leaves
                        // HowItWorksFoldButton at "UnFold".
                        if (i >= 2) break;
                    }
                }
            }

            _settingsDictionary.Add("Features.HardwareSettings.SupportService.SelfHealing.RecentIssuesFoldButton",
                stillUnknown ? "Fold" : "UnFold");
            _settingsDictionary.Add("Features.HardwareSettings.SupportService.SelfHealing.HowItWorksFoldButton",
                wasBeenHere ? "Fold" : "UnFold");
        }


        /// <summary>
        /// Returns true only when the SE ability request yields a payload whose Status is 1. In
        /// that case seFeatureList holds the comma-joined SupportedFeatures, or stays empty if that
        /// list is null. A null response, the 1700–2000 error range (which also sets the cancel
        /// label), a null payload or any other Status all return false with an empty list.
        /// </summary>
        private static bool GetSESmartDiagnosisCapability(out string seFeatureList)
        {
            bool seCapability = false;
            seFeatureList = string.Empty;
            Request Request = new Request
            {
                Contract = "Vantage.SEDiagnosisAddin",
                Command = "SE.Diagnosis.Features.Ability",
                Payload = ""
            };
            string responseStr = _rpcClient.MakeRequest(Request.ToJson());
            LogUtil.Logger.Info($"SE Response for [{Request.Contract}]: [{Request.Command}]{Environment.NewLine}" + "request:" + $"{Environment.NewLine}" + $"{Request.Payload}" + "response:" + $"{Environment.NewLine}" + $"{responseStr}" + $"{Environment.NewLine}");

            if (responseStr != null)
            {
                int errorCode = Response.FromJson(responseStr).ErrorCode;
                if (IsServiceRPCNotAavailable(errorCode))
                {
                    UpdateCancelLabel(errorCode);
                    return seCapability;
                }
                string responsePayload = Response.FromJson(responseStr).Payload;
                if (responsePayload != null)
                {
                    MFCapabilities mf = JsonConvert.DeserializeObject<MFCapabilities>(responsePayload);

                    //1 means the capability status is supported
                    seCapability = (mf?.Status ?? 0) == 1;
                    if (!seCapability)
                    {
                        return seCapability;
                    }

                    if (mf != null && mf.SupportedFeatures != null)
                    {
                        seFeatureList = string.Join(",", mf.SupportedFeatures);
                    }
                }
            }

            return seCapability;
        }
        private static void OthersFeatureTask()
        {
            // Third-wave task; its four probes run in sequence.
            WifiSecurity();
            X1PresenterModule();
            ActiveProtectionSystem();
            GetBaiyingShellVersion();
        }

        /// <summary>
        /// Decides by the HypothesisProvider whether SE metrics should be collected.
        /// </summary>
        private static bool CollectSEFeaturesMetricsHYP()
        {
            // Sends a device-filter "calc" request for the SEMetrics hypothesis group. It returns
            // false only when Result is a string that parses as the boolean false. A null Result,
            // a non-boolean string or "true" return true. Any exception, such as from a null
            // response or a Result that is not a string, is caught and also returns true, so
            // collection stays on by default.
            try
            {
                // A separate client with its own fixed identifier is created on each call, rather
                // than using the shared _rpcClient.
                RpcClient tempRpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                string featurePtahJson = "{\"var\": \"HypothesisGroups.SEMetrics\"}";
                string request = new Request
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = featurePtahJson
                }.ToJson();
                var responseStr = tempRpcClient.MakeRequest(request);
                string for_payload = Response.FromJson(responseStr).Payload;
                DevFilterResponse for_response = Evritra.VantageService.Utilities.SerializeUtil.Serialization<DevFilterResponse>.FromJson(for_payload);
                bool for_result;
                // For example, Result "False" parses to false and turns collection off, while "no"
                // fails TryParse and leaves it on.
                if (for_response.Result != null && Boolean.TryParse((string)for_response.Result, out for_result) && for_result == false)
                {
                    LogUtil.Logger.Info($"CollectSEFeaturesMetricsHYP::Don't collect SE metrics");
                    return false;
                }
                else
                {
                    LogUtil.Logger.Info($"CollectSEFeaturesMetricsHYP::Collect SE metrics");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("CollectSEFeaturesMetricsHYP has an exception");
                return true;
            }
        }
        /// <summary>
        /// When the hypothesis check allows it, this fetches SE heartbeat settings over one RPC. It
        /// sorts each setting by its Source into _baiyingSettingsDic or _seSettingsDictionary, then
        /// sends each dictionary if its flag from MetricsCollection is set. It is not gated by the
        /// cancel label from MetricsCollection. It returns without sending only when this RPC
        /// itself reports the 1700–2000 range.
        /// </summary>
        private static void CollectSEFeaturesMetrics()
        {
            try
            {
                LogUtil.Logger.Info("GetSEFeaturesMetrics Entry.");

                // Heartbeat checking for the SE metrics scope.
                if (CollectSEFeaturesMetricsHYP())
                {
                    // Only the SE dictionary is cleared here. The Baiying dictionary was cleared
                    // by MetricsCollection earlier in the same run.
                    _seSettingsDictionary.Clear();

                    Request seMetricsRequest = new Request
                    {
                        Contract = "SystemManagement.SEMetrics",
                        Command = "Get-SEHeartBeatMetrics",
                        Payload = ""
                    };
                    string responseStr = _rpcClient.MakeRequest(seMetricsRequest.ToJson());
                    LogUtil.Logger.Info($"Response for [{seMetricsRequest.Contract}]: [{seMetricsRequest.Command}]{Environment.NewLine}" + "request:" + $"{Environment.NewLine}" + $"{seMetricsRequest.Payload}" + "response:" + $"{Environment.NewLine}" + $"{responseStr}" + $"{Environment.NewLine}");

                    if (responseStr != null)
                    {
                        int errorCode = Response.FromJson(responseStr).ErrorCode;
                        if (IsServiceRPCNotAavailable(errorCode))
                        {
                            UpdateCancelLabel(errorCode);
                            return;
                        }
                        string responsePayload = Response.FromJson(responseStr).Payload;
                        if (responsePayload != null)
                        {
                            SEMetricsResponse seMetricsResponse = JsonConvert.DeserializeObject<SEMetricsResponse>(responsePayload);
                            if (seMetricsResponse != null && seMetricsResponse.SettingList != null)
                            {
                                foreach (Model.SEMetrics.Setting setting in seMetricsResponse.SettingList)
                                {
                                    // Source is matched ordinally and case-sensitively. Settings
                                    // whose Source is neither "Baiying" nor "SE", such as "se",
                                    // are dropped.
                                    if (string.Equals(setting.Source, "Baiying", StringComparison.Ordinal))
                                    {
                                        _baiyingSettingsDic.Add(setting.Key, setting.Value);
                                    }
                                    else if (string.Equals(setting.Source, "SE", StringComparison.Ordinal))
                                    {
                                        _seSettingsDictionary.Add(setting.Key, setting.Value);
                                    }
                                }
                            }
                        }
                    }


                    // The sends happen even when the response was null. In that case both
                    // dictionaries are empty, because both were cleared earlier in this run.
                    if (_bSendBaiyingMetrics)
                    {
                        LogUtil.Logger.Info("Finish sending Baiying Metrics");
                        SendSettingsMetrics(ref _baiyingSettingsDic, MetricsApp.Baiying);
                    }

                    // The SE dictionary is sent under the Vantage flag, matching the
                    // MetricsCollection comment that Vantage metrics include both SE and Vantage
                    // settings.
                    if (_bSendVanMetrics)
                    {
                        LogUtil.Logger.Info("Finish sending SE Metrics");
                        SendSettingsMetrics(ref _seSettingsDictionary, MetricsApp.SE);
                    }
                }
                else
                {
                    LogUtil.Logger.Info("HYP Disable. Don't collect SE metrics.");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("InnerException: " + ex.Message);
            }
        }

        private static bool CollectSmartFeaturesMetricsHYP()
        {
            // Same decision rule as CollectSEFeaturesMetricsHYP, applied to the
            // SmartFeatureMetricsAndMenuUpdate hypothesis group. Only a Result that parses as
            // false turns it off, and exceptions return true.
            try
            {
                RpcClient tempRpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                string featurePtahJson = "{\"var\": \"HypothesisGroups.SmartFeatureMetricsAndMenuUpdate\"}";
                string request = new Request
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = featurePtahJson
                }.ToJson();
                var responseStr = tempRpcClient.MakeRequest(request);
                string for_payload = Response.FromJson(responseStr).Payload;
                DevFilterResponse for_response = Evritra.VantageService.Utilities.SerializeUtil.Serialization<DevFilterResponse>.FromJson(for_payload);
                bool for_result;
                if (for_response.Result != null && Boolean.TryParse((string)for_response.Result, out for_result) && for_result == false)
                {
                    LogUtil.Logger.Info($"CollectSmartFeaturesMetricsHYP::Don't collect SE metrics");
                    return false;
                }
                else
                {
                    LogUtil.Logger.Info($"CollectSmartFeaturesMetricsHYP::Collect SE metrics");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("CollectSmartFeaturesMetricsHYP has an exception");
                return true;
            }
        }

        private static bool CollectBatteryBigDataMetricsHYP()
        {
            // Same decision rule for the BatteryBigDataMetrics hypothesis group. A Result that
            // parses as false returns false; every other outcome, including an exception, returns
            // true.
            try
            {
                RpcClient tempRpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                string featurePtahJson = "{\"var\": \"HypothesisGroups.BatteryBigDataMetrics\"}";
                string request = new Request
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = featurePtahJson
                }.ToJson();
                var responseStr = tempRpcClient.MakeRequest(request);
                string for_payload = Response.FromJson(responseStr).Payload;
                DevFilterResponse for_response = Evritra.VantageService.Utilities.SerializeUtil.Serialization<DevFilterResponse>.FromJson(for_payload);
                bool for_result;
                if (for_response.Result != null && Boolean.TryParse((string)for_response.Result, out for_result) && for_result == false)
                {
                    LogUtil.Logger.Info($"CollectBatteryBigDataMetricsHYP::Don't collect BatteryBigData metrics");
                    return false;
                }
                else
                {
                    LogUtil.Logger.Info($"CollectBatteryBigDataMetricsHYP::Collect BatteryBigData metrics");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("CollectBatteryBigDataMetricsHYP has an exception");
                return true;
            }
        }



        /// <summary>
        /// Return true if match and false if not match
        /// </summary>
        private static bool DoseBatteryBidDataCollecCycleMatch()
        {
            // Seconds from 1970-01-01 to 2000-01-01, which is 10957 days × 86400 = 946,684,800.
            // This serves as the default and lower clamp for the stored time.
            long UnixTime2000 = (new DateTime(2000, 01, 01) - new DateTime(1970, 01, 01)).Ticks / TimeSpan.TicksPerSecond;
            // Seconds from 1970 to DateTime.MaxValue, which is 253,402,300,799. Clamping to it
            // keeps the Add on the date computation below from overflowing DateTime.
            long UnixTimeMax = (DateTime.MaxValue - new DateTime(1970, 01, 01)).Ticks / TimeSpan.TicksPerSecond;

            long dtlasttick = UnixTime2000;

            // If the key is missing, dtlasttick stays at the 2000 value. The span is then
            // thousands of days, so the first run on a machine counts as a match.
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(Helper.REGKEY_HEARTBEAT_ADDIN))
            {
                if (rk != null)
                {
                    // The unboxing cast expects a QWORD value. UpdateBatteryBigDataCollectionTime
                    // writes it in that kind.
                    dtlasttick = (long)rk.GetValue(Helper.REGVAL_LAST_BATTERYDATA_COLLECTION_TIME, UnixTime2000);
                    if (dtlasttick < UnixTime2000)
                    {
                        dtlasttick = UnixTime2000;
                    }
                    else if (dtlasttick > UnixTimeMax)
                    {
                        dtlasttick = UnixTimeMax;
                    }
                }
            }

            // Both sides are reduced to calendar dates, so the time of day of the last collection
            // does not matter. The stored seconds come from DateTime.Now, so they compare against
            // local dates.
            DateTime dtnow = DateTime.Today;
            DateTime dtlast = new DateTime(1970, 1, 1).Add(TimeSpan.FromTicks(dtlasttick * TimeSpan.TicksPerSecond)).Date;
            int span = (dtnow - dtlast).Days;
            LogUtil.Logger.Info($"key: {Helper.REGVAL_LAST_BATTERYDATA_COLLECTION_TIME} dtlast: {dtlast}, dtnow: {dtnow}, span: {span}");

            // The span must exceed 7 days. For example, if the last collection was on the 1st, the
            // 8th gives a span of 7 and no match, while the 9th gives 8 and a match.
            return span > 7;
        }

        /// <summary>
        /// Stores the current local time as whole seconds since 1970 in a QWORD.
        /// DoseBatteryBidDataCollecCycleMatch reads this value back. CreateSubKey opens the key or
        /// creates it if missing.
        /// </summary>
        private static void UpdateBatteryBigDataCollectionTime()
        {
            LogUtil.Logger.Info("Start UpdateBatteryBigDataCollectionTime!");
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(Helper.REGKEY_HEARTBEAT_ADDIN))
            {
                if (rk != null)
                {
                    // The subtraction uses local DateTime.Now, and the reader turns the value back
                    // into a date the same way, so the two stay consistent with each other.
                    rk.SetValue(Helper.REGVAL_LAST_BATTERYDATA_COLLECTION_TIME, (DateTime.Now - new DateTime(1970, 1, 1)).Ticks / TimeSpan.TicksPerSecond, RegistryValueKind.QWord);
                }
                else
                {
                    LogUtil.Logger.Info("REGVAL_LAST_BATTERYDATA_COLLECTION_TIME RegistryKey is null");
                }
            }
        }
    }
}
