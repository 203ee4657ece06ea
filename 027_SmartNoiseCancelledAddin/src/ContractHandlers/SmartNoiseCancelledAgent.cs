/*
 * Gives the rest of the add-in one gateway to a local noise-cancellation service: each public
 * method turns a call into a JSON command for SENoiseCancelledAgent.Instance.SyncSendMsg and
 * reduces the JSON reply to a bool, int or status object. All work is gated by a device whitelist,
 * computed once in the constructor from SMBIOS family, brand, enclosure and MTM strings; off the
 * whitelist, methods return defaults without contacting the service. State changes, audio events
 * and earphone connection changes call EventMerge.AddEvent. The constructor registers
 * NotifyUIRefresh with that same EventMerge instance, and it re-reads the full status and fires it
 * as a custom event. StopRecordVoiceId blocks on a shared static wait handle until SetWaitHandle
 * reports the registration result. Toast notifications go out, and their button clicks come back,
 * through RPC and the messaging event handler.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.RegistryUtil;
using Newtonsoft.Json.Converters;
using Microsoft.Win32;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.DeviceInformation;
using SmartNoiseCancelledAddin.Tool;
using System.Security.Cryptography;
using GarneVel;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
namespace SmartNoiseCancelledAddin.ContractHandlers
{
    /// <summary>
    /// Used to communicate with SENoiseCancelled service
    /// </summary>
    public class SmartNoiseCancelledAgent
    {
        /// <summary>
        /// Created eagerly during type initialisation, so the constructor's SMBIOS reads and event
        /// subscriptions happen once, before GetInstance first returns.
        /// </summary>
        private static readonly SmartNoiseCancelledAgent _instance = new SmartNoiseCancelledAgent();
        /// <summary>
        /// Fixed for the life of the process; every public method and handler checks it first and
        /// returns its default when it is false.
        /// </summary>
        private bool _isInWhiteList;
        /// <summary>
        /// Remembers the last keep-alive state requested, so ToggleKeepAlive can ignore a repeated
        /// request for the same state.
        /// </summary>
        private bool _isInKeepalive;
        /// <summary>
        /// Static and manual-reset: StopRecordVoiceId resets it and waits, and SetWaitHandle stores
        /// a result code and then sets it.
        /// </summary>
        private static EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// 1 means no result reported yet; StopRecordVoiceId sets it back to 1 before each wait, so
        /// a timeout leaves it non-zero and the method fails.
        /// </summary>
        private static int _iWaitHandleErrorCode = 1;
        /// <summary>
        /// The incoming notificationId is upper-cased before it is compared with these two ids, so
        /// these values must stay in upper case to match.
        /// </summary>
        private readonly string _popupToastId = "DC3C6F04-DFA2-43BC-997C-07B9047112EB";
        private readonly string _popupToastIdForBaiying = "77581B71-F426-4F9E-98A2-8F28261CE225";
        private readonly string _associatedAppForSMB = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        /// <summary>
        /// GenerateTriggerMessagePayload picks this app for the Baiying vantage type and the next
        /// one for every other type.
        /// </summary>
        private readonly string _associatedAppForBY = "E046963F.ElbeVo_k1h2ywk1493x8";
        private readonly string _associatedAppForConsumer = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        /// <summary>
        /// Stays "SMB" unless IsInWhiteListCondition1 matches, which sets it to "CONSUMER"; it is
        /// read only in log messages.
        /// </summary>
        private string _machineType = "SMB";

        private SmartNoiseCancelledAgent()
        {
            // Must run before any call reaches the service, since the whitelist is never
            // re-evaluated after construction.
            _isInWhiteList = IsInWhiteList();
            LogUtil.Logger.Info(String.Format("machineType = {0}, isInWhiteList = {1}", _machineType, _isInWhiteList));

            // After this, every EventMerge.AddEvent in this class ends up driving NotifyUIRefresh
            // through the merger.
            EventMerge.GetInstance().RegisteryCallback(NotifyUIRefresh);
            // Earphone connect or disconnect changes feed into the same refresh path as the
            // agent's own state changes.
            EarphoneTwsEvent.Instance.OnConnectStatusChangedEvent += RaiseConnectStatusChangedEvent;
        }

        /// <summary>
        /// getting instance
        /// </summary>
        public static SmartNoiseCancelledAgent GetInstance()
        {
            RegistryHelper registryHelper = new RegistryHelper();
            // Always hands back the single instance built by the static initialiser.
            return _instance;
        }

        public void RaiseConnectStatusChangedEvent(int connectStatus)
        {
            // The connect status value itself is not inspected; any change on a whitelisted device
            // just queues a refresh.
            if (!_isInWhiteList)
            {
                return;
            }
            EventMerge.GetInstance().AddEvent();
        }

        /// <summary>
        /// Called when the service reports the voice ID registration result; it releases a thread
        /// blocked in StopRecordVoiceId. A code of 0 means success.
        /// </summary>
        public void SetWaitHandle(int iErrorCode)
        {
            _iWaitHandleErrorCode = iErrorCode;
            waitHandle.Set();
        }

        #region --  NoiseCancelledAgent public method  --

        /// <summary>
        /// get noise canceled ability
        /// </summary>
        public bool GetNoiseCancelledAbility()
        {
            if (!_isInWhiteList)
            {
                return false;
            }
            bool bIsSupport = false;
            // JObject.Parse throws when the reply is not a JSON object, and that exception reaches
            // the caller; only an "ability" value of exactly 1 counts as supported.
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("ability", string.Empty));
            if (jsonForRetMsg != null)
            {
                bIsSupport = (jsonForRetMsg["ability"].Value<Int32>() == 1);
            }
            return bIsSupport;
        }

        /// <summary>
        /// Check the recording status, whether there is already recording
        /// </summary>
        public bool RecordChecked()
        {
            if (!_isInWhiteList)
            {
                return false;
            }
            bool bRes = false;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("record_status_check", string.Empty));
            if (jsonForRetMsg != null)
            {
                // Here, as in most methods below, an error_code of 0 in the reply is success and
                // any other value is failure.
                bRes = (jsonForRetMsg["error_code"].Value<int>() == 0);
            }
            return bRes;
        }

        /// <summary>
        /// Prepare to recording voiceId
        /// </summary>
        public bool BeginRecordVoiceId()
        {
            if (!_isInWhiteList)
            {
                return false;
            }

            bool bRes = false;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("begin_record_voiceid", string.Empty));
            if (jsonForRetMsg != null)
            {
                bRes = (jsonForRetMsg["error_code"].Value<int>() == 0);
            }
            return bRes;
        }

        /// <summary>
        /// Start recording, the process needs microphone input
        /// </summary>
        /// <ResCode>0 capture success  1 failure to capture. Please try it again.</ResCode>
        public bool FinshRecordVoiceId()
        {
            if (!_isInWhiteList)
            {
                return false;
            }

            bool bRes = false;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("finish_record_voiceid", string.Empty));
            if (jsonForRetMsg != null)
            {
                bRes = (jsonForRetMsg["error_code"].Value<int>() == 0);
            }
            return bRes;
        }


        /// <summary>
        /// Recording is complete and voiceID is registered
        /// </summary>
        public bool StopRecordVoiceId()
        {
            if (!_isInWhiteList)
            {
                return false;
            }
            // The code and the handle are reset before the command is sent, so a result left over
            // from an earlier registration cannot satisfy this wait.
            _iWaitHandleErrorCode = 1;
            waitHandle.Reset();

            bool bRes = false;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("stop_record_voiceid", string.Empty));
            if (jsonForRetMsg != null)
            {
                bRes = (jsonForRetMsg["error_code"].Value<int>() == 0);
            }
            //  wait for ncs to inform registration result
            waitHandle.WaitOne(20000);
            // Success needs both an immediate error_code of 0 and a registration result of 0 via
            // SetWaitHandle within 20 seconds. A timeout leaves the code at 1 and gives false.
            bRes &= _iWaitHandleErrorCode == 0;
            // Queued whether or not registration succeeded, so the UI re-reads the voice ID state
            // either way.
            EventMerge.GetInstance().AddEvent();
            return bRes;
        }

        /// <summary>
        /// Termination recording operation, terminating a recording action of registration or verification
        /// </summary>
        public bool InterruptRecordVocieId()
        {
            if (!_isInWhiteList)
            {
                return false;
            }

            bool bRes = false;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("interrupt_record_voiceid", string.Empty));
            if (jsonForRetMsg != null)
            {
                bRes = (jsonForRetMsg["error_code"].Value<int>() == 0);
            }
            return bRes;
        }

        /// <summary>
        /// Called while playing audio, when playing the sound to recognize the voice,
        /// Some error codes are returned to determine which audio to play, mainly due to hidden permissions restrictions
        /// (ascending in order of time consumed. Value0 is the smallest and 13 is the largest)
        /// </summary>
        public int BeginPlayVoiceId()
        {
            if (!_isInWhiteList)
            {
                return 0;
            }
            // The raw service error_code is returned, not a bool, because the caller uses the code
            // to choose which audio to play.
            int nRes = 1;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("begin_play_voiceid", string.Empty));
            if (jsonForRetMsg != null)
            {
                nRes = jsonForRetMsg["error_code"].Value<Int32>();
            }

            return nRes;
        }

        /// <summary>
        /// Call while playing audio,Call back the time of audio playback, and report the progress of the audio play
        /// </summary>
        public bool SetPlayVoiceIdProgress(int time)
        {
            if (!_isInWhiteList)
            {
                return false;
            }

            bool bRes = false;
            JObject inputPara = new JObject();
            // The command payload is {"settime": time}, sent as serialised JSON text.
            inputPara["settime"] = time;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("set_play_voiceid_progress", inputPara.ToString()));
            if (jsonForRetMsg != null)
            {
                bRes = (jsonForRetMsg["error_code"].Value<int>() == 0);
            }
            return bRes;
        }

        /// <summary>
        /// Get the Vendor ID
        /// </summary>
        public int GetVendorID()
        {
            if (!_isInWhiteList)
            {
                return 0;
            }
            int nRes = 0;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("get_vendor_id", string.Empty));
            if (jsonForRetMsg != null)
            {
                // Gives 0 both when the service reports an error and when the device is not
                // whitelisted.
                if (jsonForRetMsg["error_code"].Value<int>() == 0)
                {
                    nRes = jsonForRetMsg["vendor_id"].Value<int>();
                }
            }

            return nRes;
        }

        /// <summary>
        /// Setting the External microphone on or off
        /// </summary>
        public bool SetMicrophoneMode(int mode)
        {
            if (!_isInWhiteList)
            {
                return false;
            }

            bool bRes = false;
            JObject inputPara = new JObject();
            inputPara["microphone_mode"] = mode;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("set_microphone_mode", inputPara.ToString()));
            if (jsonForRetMsg != null)
            {
                bRes = (jsonForRetMsg["error_code"].Value<int>() == 0);
            }
            return bRes;
        }

        /// <summary>
        ///Setting the External speaker on or off
        /// </summary>
        public bool SetSpeakerMode(int mode)
        {
            if (!_isInWhiteList)
            {
                return false;
            }

            bool bRes = false;
            JObject inputPara = new JObject();
            inputPara["speaker_status"] = mode;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("set_speaker_status", inputPara.ToString()));
            if (jsonForRetMsg != null)
            {
                bRes = (jsonForRetMsg["error_code"].Value<int>() == 0);
            }
            return bRes;
        }

        /// <summary>
        /// Get the Noise Cancelled related status
        /// </summary>
        public NoiseCancelledStatusResponse GetNoiseCancelledStatus()
        {
            // A not-whitelisted device gets this object with all properties at their defaults.
            NoiseCancelledStatusResponse response = new NoiseCancelledStatusResponse();
            if (!_isInWhiteList)
            {
                return response;
            }

            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("get_nc_status", string.Empty));
            if (jsonForRetMsg == null)
            {
                return response;
            }

            // Each key is read without a presence check, so the get_nc_status reply must contain
            // every field used below.
            response.MicrophoneStatus = jsonForRetMsg["microphone_mode"].Value<Int32>();
            // 0 gives supported and off, 1 gives supported and on, and any other value means the
            // speaker feature is unsupported. The meeting (mhraw) and voice ID switches below use
            // the same three-way mapping.
            switch (jsonForRetMsg["speaker_mode"].Value<Int32>())
            {
                case 0: response.SpeakerStatus = false; response.IsSupportSpeaker = true; break;
                case 1: response.SpeakerStatus = true; response.IsSupportSpeaker = true; break;
                default: response.SpeakerStatus = false; response.IsSupportSpeaker = false; break;
            }
            switch (jsonForRetMsg["mhraw_mode"].Value<Int32>())
            {
                case 0: response.MeetingStatus = false; response.IsSupportRawMode = true; break;
                case 1: response.MeetingStatus = true; response.IsSupportRawMode = true; break;
                default: response.MeetingStatus = false; response.IsSupportRawMode= false; break;
            }
            Int32 hearsetmode = jsonForRetMsg["hearset_mode"].Value<Int32>();
            // A headset mode of 1 disables shared and spatial modes and marks shared mode
            // unsupported; any other value enables both and marks shared mode supported.
            if (hearsetmode == 1)
            {
                response.HeadsetStatus = true;
                response.SharedModeEnabled = false;
                response.IsSupportSharedMode = false;
                response.SpacialModeEnabled = false;
            }
            else
            {
                response.HeadsetStatus = false;
                response.SharedModeEnabled = true;
                response.IsSupportSharedMode = true;
                response.SpacialModeEnabled = true;
            }
            // Can only clear IsSupportSharedMode, never set it. With hearset_mode 1 it is already
            // false, so shared mode stays unsupported whatever this field says.
            hearsetmode = jsonForRetMsg["is_support_shared_mode"].Value<Int32>();
            if (hearsetmode == 0)
            {
                response.IsSupportSharedMode = false;
            }
            // Set to false for every reply; no field of the reply is consulted for it.
            response.IsSupportVoiceIdInHearset = false;
            hearsetmode = jsonForRetMsg["issupport_spacial"].Value<Int32>();
            if (hearsetmode == 1)
            {
                response.IsSupportSpacialMode = true;
            }
            else
            {
                response.IsSupportSpacialMode = false;
            }
            switch (jsonForRetMsg["voiceid_mode"].Value<Int32>())
            {
                case 0: response.IsSupportVoiceIdMode = true; response.VoiceIdStatus = false; break;
                case 1: response.IsSupportVoiceIdMode = true; response.VoiceIdStatus = true; break;
                default: response.IsSupportVoiceIdMode = false; response.VoiceIdStatus = false; break;
            }
            // voiceid_enabled overrides the earlier support flag. For example, voiceid_mode 1 with
            // voiceid_enabled 0 leaves VoiceIdStatus true but IsSupportVoiceIdMode false.
            hearsetmode = jsonForRetMsg["voiceid_enabled"].Value<Int32>();
            if (hearsetmode == 1)
            {
                response.VoiceIdEnabled = true;
            }
            else
            {
                response.VoiceIdEnabled = false;
                response.IsSupportVoiceIdMode = false;
            }
            response.NCVendor = jsonForRetMsg["vendorid"].Value<Int32>();
            response.MicPageEnable = jsonForRetMsg["mic_page_enable"].Value<bool>();
            response.IsMicModeVoiceID = jsonForRetMsg["is_mic_mode_voiceID"].Value<bool>(); ;
            response.IsMicSetVoiceID = jsonForRetMsg["is_mic_set_voiceID"].Value<bool>(); ;
            response.TwsMicVoiceIDUIStatus = jsonForRetMsg["tws_mic_voiceID_ui_status"].Value<Int32>();
            response.IsSupportAutoRegister = jsonForRetMsg["issupport_autoregester"].Value<Int32>();
            response.AutoRecordSwitchStatus = jsonForRetMsg["auto_record_switch"].Value<Int32>();
            response.IsSupportFarfiledMode = jsonForRetMsg["issupport_farfiledmode"].Value<bool>();
            // The && short-circuits, so the two device-filter RPCs in IsSMBMechine run only when
            // NCVendor equals 4.
            response.IsShowClearVoiceFlag = (response.NCVendor == 4 && IsSMBMechine());

            return response;
        }

        /// <summary>
        /// Setting the meeting mode status
        /// </summary>
        public bool SetMettingMode(int mode)
        {
            if (!_isInWhiteList)
            {
                return false;
            }

            bool bRes = false;
            JObject inputPara = new JObject();
            JObject enhanceArray = new JObject();
            enhanceArray["enhance"] = mode;
            // Produces the nested payload {"F4006":{"enhance":mode}} for the set_nc command.
            inputPara["F4006"] = enhanceArray;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("set_nc", inputPara.ToString()));
            if (jsonForRetMsg != null)
            {
                bRes = (jsonForRetMsg["error_code"].Value<int>() == 0);
            }
            return bRes;
        }

        /// <summary>
        /// Setting the status of all noise parameters
        /// </summary>
        public bool SceneSetNoiseParameter(int microphone_status, int speaker_status, int enhance_status, int reset)
        {
            if (!_isInWhiteList)
            {
                return false;
            }
            bool bRes = false;
            string strInputPara = string.Empty;
            // -999 means "leave unchanged": that parameter is left out of the profile.
            if (microphone_status != -999)
            {
                strInputPara += "F40061: " + Convert.ToString(microphone_status);
            }
            if (speaker_status != -999)
            {
                if (strInputPara.Length > 0)
                    strInputPara += ",";
                strInputPara += "F40062: " + Convert.ToString(speaker_status);
            }
            if (enhance_status != -999)
            {
                if (strInputPara.Length > 0)
                    strInputPara += ",";
                strInputPara += "enhance: " + Convert.ToString(enhance_status);
            }
            // reset is appended only when at least one other field was included. With all three at
            // -999, the payload is {"profile":{"F4006":{}}}.
            if (strInputPara.Length > 0)
            {
                strInputPara += ",reset: " + Convert.ToString(reset);
            }

            // Newtonsoft accepts the unquoted names. For example, (1, -999, 0, 1) builds "F40061:
            // 1,enhance: 0,reset: 1", which parses to
            // {"profile":{"F4006":{"F40061":1,"enhance":0,"reset":1}}}.
            JObject inputPara = JObject.Parse(@"{profile:" + @"{F4006:{" + strInputPara + @"}}}");
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("scene_state", inputPara.ToString()));
            if (jsonForRetMsg != null)
            {
                bRes = (jsonForRetMsg["error_code"].Value<int>() == 0);
            }
            return bRes;
        }

        /// <summary>
        ///Remove the voice ID
        /// </summary>
        public bool RemoveVoiceId()
        {
            if (!_isInWhiteList)
            {
                return false;
            }

            bool bRes = false;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("remove_voiceid", string.Empty));
            if (jsonForRetMsg != null)
            {
                bRes = (jsonForRetMsg["error_code"].Value<int>() == 0);
            }
            // The refresh is queued even when removal failed, so the UI reflects whatever state
            // the service now holds.
            EventMerge.GetInstance().AddEvent();
            return bRes;
        }

        /// <summary>
        ///Factory reset
        /// </summary>
        public bool Reset()
        {
            if (!_isInWhiteList)
            {
                return false;
            }

            bool bRes = false;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("uninstall_resetsetting", string.Empty));
            if (jsonForRetMsg != null)
            {
                bRes = (jsonForRetMsg["error_code"].Value<int>() == 0);
            }
            return bRes;
        }

        /// <summary>
        /// set auto register switch
        /// </summary>
        public bool SetAutoRegistSwitch(int switchStatus)
        {
            if (!_isInWhiteList)
            {
                return false;
            }

            bool bRes = false;
            JObject inputPara = new JObject();
            inputPara["switch"] = switchStatus;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("set_auto_record_switch", inputPara.ToString()));
            if (jsonForRetMsg != null)
            {
                bRes = (jsonForRetMsg["error_code"].Value<int>() == 0);
            }
            return bRes;
        }

        /// <summary>
        /// GetMicAndSpeakerActiveStaus
        /// </summary>
        public bool GetMicAndSpeakerActiveStaus()
        {
            if (!_isInWhiteList)
            {
                return false;
            }

            bool bRes = false;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("get_mic_speaker_active_staus", string.Empty));
            if (jsonForRetMsg != null)
            {
                // Unlike most methods, this returns the service's active_status flag rather than
                // checking an error_code.
                bRes = jsonForRetMsg["active_status"].Value<bool>();
            }
            return bRes;
        }

        /// <summary>
        /// set auto register switch
        /// </summary>
        public bool SetAutoRecordStaus(bool bStatus)
        {
            if (!_isInWhiteList)
            {
                return false;
            }

            JObject inputPara = new JObject();
            inputPara["status"] = bStatus;
            bool bRes = false;
            JObject jsonForRetMsg = JObject.Parse(SENoiseCancelledAgent.Instance.SyncSendMsg("set_autorecord_staus", inputPara.ToString()));
            if (jsonForRetMsg != null)
            {
                // Returns the auto_record_staus value echoed in the reply, not whether the command
                // succeeded.
                bRes = jsonForRetMsg["auto_record_staus"].Value<bool>();
            }
            return bRes;
        }

        /// <summary>
        /// Setting the mhraw status
        /// </summary>
        public void SetMeetingEnhanceMode(bool mode)
        {
            if (!_isInWhiteList)
            {
                return;
            }

            JObject inputPara = new JObject();
            inputPara["enhance"] = mode;
            // The reply is discarded, so the caller gets no success indication.
            SENoiseCancelledAgent.Instance.SyncSendMsg("set_meeting_enhance_mode", inputPara.ToString());
        }

        /// <summary>
        /// Keep alive
        /// </summary>
        public void ToggleKeepAlive(bool on)
        {
            if (!_isInWhiteList)
            {
                return;
            }

            if (_isInKeepalive == on)
            {
                // Must have, because sometimes AudioDeviceChangedFromGetSettingUI and AudioDeviceChangedFromSetSettingUI will be both fired.
                // CancelKeepAlive and then RequestKeepAlive will cause a restart. 
                LogUtil.Logger.Info("KeepAlive is already " + (_isInKeepalive ? "enabled" : "disabled") + ", no action needed");
                return;
            }
            // Runs before either RequestKeepAlive or CancelKeepAlive, which both depend on the
            // add-in environment being set up under this add-in's name.
            AddinEnvironment.Setup("SmartNoiseCancelledAddin");

            if (on)
            {
                // The flag is set before the request and is not rolled back by its return value; a
                // failed request is only logged.
                _isInKeepalive = true;
                var ret = AddinEnvironment.RequestKeepAlive();
                LogUtil.Logger.Info("Exec RequestKeepAlive(),ret is: " + ret.ToString());              

                return;
            }
            _isInKeepalive = false;
            AddinEnvironment.CancelKeepAlive();
            LogUtil.Logger.Info("After exec CancelKeepAlive");
        }

        public void ShowToastPopupWnd(string sDlgId)
        {
            // Asks the SystemManagement.Messaging contract to show the toast described by
            // GenerateTriggerMessagePayload. A button click comes back later through
            // MessagingNotificationEventHandle.
            RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            Request triggerRequest = new Request()
            {
                Contract = "SystemManagement.Messaging",
                Command = "Trigger-Message",
                Payload = GenerateTriggerMessagePayload(sDlgId)
            };

            LogUtil.Logger.Info("[ShowToastPopupWnd] before exec rpcClient.MakeRequest(" + triggerRequest.ToJson() + ")");
            // The response is only logged; nothing here depends on it.
            string response = rpcClient.MakeRequest(triggerRequest.ToJson(), null, null);
            LogUtil.Logger.Info("[ShowToastPopupWnd] after exec rpcClient.reponse(" + response + ")");
        }

        public bool IsSMBMechine()
        {
            var isConsumerSku = IsSMBMechineByBios("{\"var\":\"SmbBrand\"}");//Utility::DeviceFilter calc '{"var":"SmbBrand"}'
            var isSmbSku = IsSMBMechineByBios("{\"var\":\"SmbBrandExtension\"}");//Utility::DeviceFilter calc '{"var":"SmbBrandExtension"}'

            // Both device-filter values (SmbBrand and SmbBrandExtension) must evaluate to "0x01";
            // if either fails or returns anything else, the device is not treated as SMB.
            if (isConsumerSku && isSmbSku)
            {
                LogUtil.Logger.Info("[IsSMBMechine] _machineType is SMB");
                return true;
            }
            else
            {
                LogUtil.Logger.Info("[IsSMBMechine] _machineType is not SMB");
                return false;
            }
        }

        #endregion

        #region -- Event Handler  --
        /// <summary>
        /// The event contents are not inspected; any audio change on a whitelisted device just
        /// queues a refresh.
        /// </summary>
        internal void AudioChangedEventHandle(Event @event)
        {
            if (!_isInWhiteList)
            {
                return;
            }
            EventMerge.GetInstance().AddEvent();
        }

        internal void NotifyUIRefresh()
        {
            // Reached through EventMerge, not called directly. It re-reads every status field, so
            // one refresh covers whichever change triggered it.
            NoiseCancelledStatusResponse response = GetInstance().GetNoiseCancelledStatus();

            var evt = new Event
            {
                Name = "NoiseCancelledRefreshEvent",
                EventArgs = response.ToJson()
            };

            LogUtil.Logger.Info("Fire Custom Event: Name = " + evt.Name + ", EventArgs = " + evt.EventArgs);
            // The UI receives the entire NoiseCancelledStatusResponse serialised as JSON in
            // EventArgs.
            EventHelper.FireCustomEvent(evt);
        }

        internal void MessagingNotificationEventHandle(Event @event)
        {
            if (!_isInWhiteList)
            {
                LogUtil.Logger.Info("Error _isInWhiteList == false");
                return;
            }

            // EventArgs must be a JSON object; both notificationId and notificationArguments are
            // optional and default to empty strings.
            JObject json = JObject.Parse(@event.EventArgs);
            string notificationId = string.Empty;
            if (((JToken)json).SelectToken("notificationId") != null)
            {
                notificationId = ((JToken)json).SelectToken("notificationId").Value<string>();
                notificationId = notificationId.ToUpper();
            }
            LogUtil.Logger.Info("notificationId " + notificationId);
            // Notifications from any toast other than the two ids above are ignored.
            if (notificationId != _popupToastId && notificationId != _popupToastIdForBaiying)
            {
                return;
            }

            string notificationArguments = string.Empty;
            if ((((JToken)json).SelectToken("notificationArguments") != null))
            {
                notificationArguments = ((JToken)json).SelectToken("notificationArguments").Value<string>();
            }
            LogUtil.Logger.Info("notificationArguments " + notificationArguments);
            // Only a buttonClicked argument equal to "Save" (case-sensitive) is accepted; a
            // missing argument, any other button or an empty string counts as declined.
            var bRes = (GetbuttonClickedValue(notificationArguments) == "Save");
            JObject inputPara = new JObject();
            // The service is told 1 for accepted and 0 for declined.
            inputPara["type"] = bRes ? 1 : 0;
            SENoiseCancelledAgent.Instance.SyncSendMsg("auto_seapplied_msg_popup_ret", inputPara.ToString());
        }
        #endregion -- Event Handler --

        #region -- Internal Member Function  --

        /// <summary>
        /// The checks run in order and stop at the first match. Only the first one changes
        /// _machineType, so a family name matching more than one check is labelled "CONSUMER" only
        /// when the first check claims it.
        /// </summary>
        private bool IsInWhiteList()
        {
            //Family
            string strFamilyName = Device.Smbios.Family.ToString();

            if (IsInWhiteListCondition1(strFamilyName))
            {
                _machineType = "CONSUMER";
                return true;
            }
            if (IsInWhiteListCondition2(strFamilyName))
            {
                return true;
            }
            if (IsInWhiteListCondition3(strFamilyName))
            {
                return true;
            }

            // Brand, enclosure type and MTM are read only when none of the three family-name
            // checks matched.
            string strBrandsName = Device.Smbios.Brand.ToString();
            //Enclosure Type
            string strEnclosureTypesName = Device.Smbios.EvritraEnclosureType.ToString();

            string strMTMName = Device.Smbios.Mtm.ToString();
            if (IsInWhiteListCondition4(strBrandsName, strEnclosureTypesName, strMTMName))
            {
                return true;
            }
            return false;
        }

        // Machine type = consummer
        private bool IsInWhiteListCondition1(string strFamilyName)
        {
            // A family name ending in 7, optionally followed by one more character, is excluded
            // here. Such names can still pass through the exact entries in
            // IsInWhiteListCondition2.
            string pattern1 = "7(.)?$";
            if (Regex.IsMatch(strFamilyName, pattern1, RegexOptions.IgnoreCase))
            {
                return false;
            }            
           
            var match = false;
            // These prefix patterns are anchored only at the start, so any family name beginning
            // with one of them (case-insensitive) passes.
            HashSet<string> combinePatterns = new HashSet<string>
            {
                "^IdeaPad+","^Yoga+","^Legion+","^LOQ+","^Evritra+","^Slim+","^Flex+","^G5000+"
            };
            foreach (var pattern in combinePatterns)
            {
                if (Regex.IsMatch(strFamilyName, pattern, RegexOptions.IgnoreCase))
                {
                    match = true;
                    break;
                }
            }

            return match;
        }

        private bool IsInWhiteListCondition2(string strFamilyName)
        {
            var match = false;

            // Each entry is anchored at both ends. The generation groups set a minimum:
            // "([1-9]\d+|[6-9])" accepts 6 to 9 or any number of two or more digits, so Gen 5
            // fails and Gen 6 and Gen 12 pass.
            var whiteList = new HashSet<string>
            {
               "^IdeaPad 1 15IRU7$", "^IdeaPad 15 IRU7$", "^IdeaPad 3 17IRU7$", 
               "^ThinkPad E14 Gen ([1-9]\\d+|[6-9])$","^ThinkPad E16 Gen ([1-9]\\d+|[2-9])$","^ThinkPad R14 Gen ([1-9]\\d+|[6-9])$",
               "^ThinkPad X9-15 Gen ([1-9]\\d+|[1-9])$","^ThinkPad X9-14 Gen ([1-9]\\d+|[1-9])$","^ThinkBook Plus G6 Rollable$","^ThinkPad L14p Gen ([1-9]\\d+|[6-9])$",
               "^ThinkPad X14 Gen ([1-9]\\d+|[1-9])$","^ThinkPad X9-15p Gen ([1-9]\\d+|[1-9])$","^ThinkBook Plus G7 Auto Twist$","^ThinkPad X13 Gen 7$",
               "^ThinkPad X1 Carbon Gen (?:1[2-9]|[2-9]\\d|[1-9]\\d{2,})$", "^ThinkPad X1 2-in-1 Gen ([1-9]\\d+)$","^ThinkPad T14s Gen (7|[8-9]|\\d{2})$",
               "^ThinkPad T14s 2-in-1 Gen ([2-9]|\\d{2})$","^ThinkPad X13 Detachable Gen ([1-9]|\\d{2})$","^ThinkPad P1 Gen (9|[1-9]\\d{1})$",
               "^ThinkPad T1g Gen (9|[1-9]\\d{1})$","^ThinkPad L13 Gen (7|[8-9]|\\d{2})$", "^ThinkPad L13 2-in-1 Gen (7|[8-9]|\\d{2})$",
               "^ThinkPad L14 Gen (7|[8-9]|\\d{2})$","^ThinkPad L16 Gen (3|[4-9]|\\d{2})$"
            };

            foreach (var pattern in whiteList)
            {
                if (Regex.IsMatch(strFamilyName, pattern, RegexOptions.IgnoreCase))
                {
                    match = true;
                    break;
                }
            }

            return match;
        }

        //SMB
        private bool IsInWhiteListCondition3(string strFamilyName)
        {
            var match = false;
            var platformMatch = false;

            // Stage one: the family name must begin with one of these prefixes. "^V+" and "^P+"
            // match any name starting with those letters.
            HashSet<string> smbPatterns = new HashSet<string>
            {
                "^ThinkBook+",
                "^ThinkPad E+",
                "^ThinkPad T14p+",
                "^V+",
                "^K14+",
                "^ZhaoYang+",
                "^P+"
            };

            // Stage two: these tokens have no anchors, so each can match anywhere in the family
            // name. A name that passes stage one and contains "IRU" anywhere is accepted.
            HashSet<string> whiteListForSMBMachine = new HashSet<string>
            {
                "IRU+", "IRH+", "APH+", "IMP+", "IRL+", "ARP+", "APO+",
                "ABP+", "IRP+", "IAN+", "AMN+", "APX+", "ABU+", "IRX+",
                "IMH+", "AHP+", "IAH+", "IML+", "IMU+", "IAX+",
                "ASP+", "AKP+", "LNL+", "QOY+", "ASK+", "IAU+",
                "IAL+", "ADR+", "AFR+", "IPL+" , "IRL-SE+", "IRR+", "AHR+", "AGP+",
                "IPH+", "IPD+", "IAR+", "Q8Y+",  
                "IWC+", "ILL+", "INL+", "AKG+", "IND+", 
                "IWC-SE+", "IAL-SE+"
            };

            // 检查 SMB 平台
            foreach (var pattern in smbPatterns)
            {
                if (Regex.IsMatch(strFamilyName, pattern, RegexOptions.IgnoreCase))
                {
                    match = true;
                    break;
                }
            }

            // 如果上面条件下没匹配中, 直接终止处理
            if (!match)
            {
                return match;
            }

            // 在匹配到的机型中, 再过滤出符合平台后缀的型号
            foreach (var pattern in whiteListForSMBMachine)
            {
                if (Regex.IsMatch(strFamilyName, pattern, RegexOptions.IgnoreCase))
                {
                    platformMatch = true;
                    break;
                }
            }

            return platformMatch;
        }

        private bool IsInWhiteListCondition4(string strBrandsName, string strEnclosureTypesName, string strMTMName)
        {
            // All three must hold: the brand is not exactly the excluded value, the enclosure type
            // is exactly "desktop", and the MTM starts with the given prefix, all compared
            // case-insensitively.
            if (Regex.IsMatch(strBrandsName, @"^think$", RegexOptions.IgnoreCase))
            {
                return false;
            }

            if (!Regex.IsMatch(strEnclosureTypesName, @"^desktop$", RegexOptions.IgnoreCase))
            {
                return false;
            }

            if (!Regex.IsMatch(strMTMName, @"^21N9+", RegexOptions.IgnoreCase))
                return false;

            return true;
        }
                
        private string GetbuttonClickedValue(string Input)
        {
            string buttonClickedValue = string.Empty;
            Dictionary<string, string> dict;
            // The return value is ignored; the dictionary is always created, so dict is never null
            // here.
            GetNotificationArgumentsDictionary(Input, out dict);
            string args_key = "buttonClicked";
            if (dict.ContainsKey(args_key))
            {
                buttonClickedValue = dict[args_key];
            }
            return buttonClickedValue;
        }

        private bool GetNotificationArgumentsDictionary(string input, out Dictionary<string, string> dict1)
        {
            dict1 = new Dictionary<string, string>();
            string strToSpliter1 = @"&";
            string strToSpliter2 = @"=";
            // For example, "buttonClicked=Save&x=1" yields {buttonClicked: Save, x: 1}. A piece
            // without "=" is skipped, and "a=b=c" keeps only a:b. A null input makes Split throw.
            var pairs = new List<string>(input.Split(new[] { strToSpliter1 }, StringSplitOptions.None));
            for (int i = 0; i < pairs.Count; ++i)
            {
                var pair = new List<string>(pairs[i].Split(new[] { strToSpliter2 }, StringSplitOptions.None));
                if (pair.Count >= 2)
                {
                    // Dictionary.Add throws ArgumentException if the same key appears twice in the
                    // arguments.
                    dict1.Add(pair[0], pair[1]);
                }
            }
            return true;
        }

        private string GenerateTriggerMessagePayload(string sDlgId)
        {
            VantageType vantageType = SmartNoiseCancelledAddinTool.GetInstance().GetVantageType();

            // Every vantage type except Baiying uses the consumer app.
            string strAssociatedApp = _associatedAppForConsumer;
            if (vantageType == VantageType.Baiying)
            {
                strAssociatedApp = _associatedAppForBY;
                // Under Baiying, only the standard toast id is remapped to the Baiying id; other
                // ids pass through unchanged.
                if (sDlgId == _popupToastId)
                {
                    sDlgId = _popupToastIdForBaiying;
                }
            }

            JObject toastPayload = new JObject();
            toastPayload["id"] = sDlgId;
            toastPayload["associatedApp"] = strAssociatedApp;
            LogUtil.Logger.Info("[GenerateTriggerMessagePayload] _machineType = " + _machineType + ", associatedApp = " + sDlgId);
            return toastPayload.ToString();
        }

        private bool IsSMBMechineByBios(string cmd)
        {
            bool result = false;

            // Sends the given filter expression (for example {"var":"SmbBrand"}) to the
            // Utilities.DeviceFilter calc command over RPC.
            RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            Request request = new Request()
            {
                Contract = "Utilities.DeviceFilter",
                Command = "calc",
                Payload = cmd// var-service, Utility::DeviceFilter calc '{"var":"SmbBrand"}'
            };
            JObject response = JObject.Parse(rpcClient.MakeRequest(request.ToJson(), null, null));// {"payload":"{\"result\":\"0x01\"}","request":{"command":"calc","contract":"Utilities.DeviceFilter","payload":"{\"var\":\"SmbBrand\"}"}}
            if (response != null)
            {
                LogUtil.Logger.Info("[IsSMBMechineByBios] = " + response.ToString());
                // The result is nested: the payload field is itself a JSON string, so it is parsed
                // a second time. The null-conditional operators turn a missing field into false.
                string strPayload = response["payload"]?.Value<string>();
                if (!String.IsNullOrEmpty(strPayload))
                {
                    string strResult = JObject.Parse(strPayload)["result"]?.Value<string>();//{"result":"0x00"}
                    // Only the exact string "0x01" counts as true; "0x00" and any other value give
                    // false.
                    result = strResult == "0x01";
                }
            }
            else
            {
                LogUtil.Logger.Info("[IsSMBMechineByBios] jsonObject is null");
            }
            return result;
        }

        #endregion -- Internal Member Function  --

    }
}
