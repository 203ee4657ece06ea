/*
 * Serves HPD setting requests: the get handlers read many settings in parallel on the thread pool
 * and return them as one JSON settings list, the set handlers decode a JSON request and forward
 * each known key to a SetHPDSetting method, and the reset handler makes a single reset call. Every
 * handler builds a fresh Response and blocks the calling thread until its work ends. It writes
 * "Success" into ErrorDesc only when it reaches the end of its try block, and it turns any thrown
 * exception into error code 3 with no payload. Set and reset replies carry one integer result as
 * text inside a CommonResponse. Nothing is kept between calls, since each call creates its own
 * reader or writer object.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using ThinkSmartSenseAddin.Entry;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin.ContractHandlers
{
    public static class HPDCommand
    {
        /// <summary>
        /// Method-group conversion binds each handler to a RequestDispatcher.CommandHandler
        /// delegate once, at type initialization, so the handlers can be handed around as that
        /// delegate type without a new delegate being created per use.
        /// </summary>
        public static readonly RequestDispatcher.CommandHandler GetCommand = GetHandler;

        public static readonly RequestDispatcher.CommandHandler SetCommand = SetHandler;

        public static readonly RequestDispatcher.CommandHandler GetAdvancedCommand = GetAdvancedHandler;

        public static readonly RequestDispatcher.CommandHandler SetAdvancedCommand = SetAdvancedHandler;

        public static readonly RequestDispatcher.CommandHandler ResetHPDCommand = ResetHPDhandler;

        /// <summary>
        /// Payload and progressCallback are not used. Reading .Result blocks until every read
        /// finishes; if any read throws, .Result raises an AggregateException, the catch sets code
        /// 3 and Payload stays unset, so a caller gets either all settings or none.
        /// </summary>
        public static Response GetHandler(string payload, Action<Response> progressCallback = null)
        {
            Response resp = new Response();

            try
            {
                SmartSenseSettingsResponse smartSenseSettingsResponse = new SmartSenseSettingsResponse();
                // Settings are added in the order of the Task.WhenAll argument list, not the order
                // the tasks were started, so HPDCapability comes first and Global second.
                foreach (Setting setting in RunGetSettingTasks().Result)
                {
                    smartSenseSettingsResponse.SettingList.Add(setting);
                }
                // The whole list is serialized in one step, only after every read has completed.
                resp.Payload = smartSenseSettingsResponse.ToJson();
                resp.ErrorDesc = "Success";
            }
            catch (Exception)
            {
                // Only the error code is assigned on this path; ErrorDesc and Payload are left
                // unassigned.
                resp.ErrorCode = 3;
            }
            return resp;
        }

        /// <summary>
        /// Starts 22 reads at once on thread-pool threads, all sharing one GetHPDSettings instance,
        /// so its getters run concurrently with each other. Task.WhenAll yields results in argument
        /// order and faults if any single read faults.
        /// </summary>
        private static async Task<Setting[]> RunGetSettingTasks()
        {
            GetHPDSettings getHPDSettingObj = new GetHPDSettings();

            Task<Setting> HPDCapability = Task.Run(() => getHPDSettingObj.getCapability());
            Task<Setting> InterfaceVersion = Task.Run(() => getHPDSettingObj.getInterfaceVersion());
            Task<Setting> EllipticHPDCapability = Task.Run(() => getHPDSettingObj.getEllipticCapability());
            Task<Setting> EllipticHPDStatus = Task.Run(() => getHPDSettingObj.isEllipticHPDEnabled());
            Task<Setting> Global = Task.Run(() => getHPDSettingObj.getHPDGlobalSwitchSetting());
            Task<Setting> SiteSetting = Task.Run(() => getHPDSettingObj.getSiteSetting());
            Task<Setting> Approach = Task.Run(() => getHPDSettingObj.getApproachSetting());
            Task<Setting> ApproachDistance = Task.Run(() => getHPDSettingObj.getApproachDistance());
            Task<Setting> Leave = Task.Run(() => getHPDSettingObj.getLeaveSetting());
            Task<Setting> LeaveWait = Task.Run(() => getHPDSettingObj.getLeaveWaitSetting());
            Task<Setting> CurrentDisplayTimer = Task.Run(() => getHPDSettingObj.getCurrentDisplayTimerSetting());
            Task<Setting> DisplayTimerAC = Task.Run(() => getHPDSettingObj.getDisplayTimerAC());
            Task<Setting> DisplayTimerDC = Task.Run(() => getHPDSettingObj.getDisplayTimerDC());
            Task<Setting> FacialFeatureRegisteredStatus = Task.Run(() => getHPDSettingObj.getFacialFeatureRegisteredSetting());
            Task<Setting> AutoAdjustDistance = Task.Run(() => getHPDSettingObj.getAutoAdjustDistanceSetting());
            Task<Setting> LeaveDistance = Task.Run(() => getHPDSettingObj.getLeaveDistance());
            Task<Setting> SensorType = Task.Run(() => getHPDSettingObj.getSensorType());
            Task<Setting> SensorVersion = Task.Run(() => getHPDSettingObj.getSensorVersion());
            Task<Setting> CameraAssist = Task.Run(() => getHPDSettingObj.getCameraAssistSetting());
            Task<Setting> OverrideWindowsTimer = Task.Run(() => getHPDSettingObj.getOverrideWindowsTimerSetting());
            Task<Setting> AttentionTracking = Task.Run(() => getHPDSettingObj.getAttentionTrackingSetting());
            Task<Setting> AdvancedAttentionTracking = Task.Run(() => getHPDSettingObj.getAdvancedAttentionTrackingSetting());

            // This argument order fixes the order of the returned array and of the JSON list. A
            // new read must be both started above and listed here, or its result never reaches the
            // response.
            return await Task.WhenAll(HPDCapability, Global, EllipticHPDCapability, EllipticHPDStatus, SiteSetting, InterfaceVersion,
                Approach, ApproachDistance, Leave, LeaveWait, CurrentDisplayTimer, DisplayTimerAC, DisplayTimerDC, FacialFeatureRegisteredStatus,
                AutoAdjustDistance, LeaveDistance, SensorType, SensorVersion, CameraAssist, OverrideWindowsTimer, AttentionTracking, AdvancedAttentionTracking);
        }

        /// <summary>
        /// A null or empty payload returns ErrorCodeType.Unknown at once. If the JSON decodes to
        /// null or has no SettingList, the response comes back with neither Payload nor ErrorDesc
        /// set. Only the first SettingList entry is read; an empty SettingList makes FirstOrDefault
        /// return null, the .Setting access throws, and the catch reports code 3.
        /// </summary>
        public static Response SetHandler(string payload, Action<Response> progressCallback = null)
        {
            Response resp = new Response();
            ErrorCodeType errorCdeType = ErrorCodeType.Unknown;

            // Holds the result of the most recently matched setting; it stays 0 if no key matches.
            int nRetVal = 0;
            SmartSenseResponseAgent smartSenseResponseAgent = new SmartSenseResponseAgent();
            SetHPDSetting setHPDSettingObj = new SetHPDSetting();

            try
            {
                // Checked before deserializing so an empty request gets the Unknown code instead
                // of reaching the JSON decoder.
                if (string.IsNullOrEmpty(payload))
                {
                    resp.ErrorCode = (int)errorCdeType;
                    return resp;
                }

                SmartSenseSettingsRequest payloadObj = SerializeUtil.Serialization<SmartSenseSettingsRequest>.FromJson(payload);

                if (payloadObj != null && payloadObj.SettingList != null)
                {
                    // Keys are matched by exact, case-sensitive string equality; unknown keys are
                    // skipped and leave nRetVal unchanged. Example: a request holding Approach
                    // then Global calls both setters, but only the Global setter's return value is
                    // reported.
                    foreach (var payloadSettingObj in payloadObj.SettingList.FirstOrDefault().Setting)
                    {
                        if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szApproach)
                        {
                            nRetVal = setHPDSettingObj.SetApproachSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szApproachDistance)
                        {
                            nRetVal = setHPDSettingObj.SetApproachDistanceSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szPresentLeave)
                        {
                            nRetVal = setHPDSettingObj.SetPresentLeaveSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szLeaveWait)
                        {
                            nRetVal = setHPDSettingObj.SetLeaveWaitSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szAutoAdjustDistance)
                        {
                            nRetVal = setHPDSettingObj.SetAutoAdjustDistanceSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szGlobal)
                        {
                            nRetVal = setHPDSettingObj.SetHPDGlobalSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szLeaveDistance)
                        {
                            nRetVal = setHPDSettingObj.SetHPDLeaveDistanceSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szCameraAssist)
                        {
                            nRetVal = setHPDSettingObj.SetHPDCameraAssistSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szOverrideWindowsTimer)
                        {
                            nRetVal = setHPDSettingObj.SetHPDOverrideOSTimerSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szLeave)
                        {
                            // szLeave and szPresentLeave are separate keys routed to different
                            // setters, so a request may carry either or both.
                            nRetVal = setHPDSettingObj.SetHPDLeaveEnableSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szLeaveTimer)
                        {
                            nRetVal = setHPDSettingObj.SetHPDLeaveTimerSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szAttentionTracking)
                        {
                            nRetVal = setHPDSettingObj.SetHPDAttentionTrackingSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szAttentionTrackingTimer)
                        {
                            nRetVal = setHPDSettingObj.SetHPDAttentionTrackingTimerSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szAttentionTrackingAC)
                        {
                            nRetVal = setHPDSettingObj.SetHPDAttentionTrackingAcSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szAttentionTrackingDim)
                        {
                            nRetVal = setHPDSettingObj.SetHPDAttentionTrackingDimSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szEllipticHPDSetting)
                        {
                            nRetVal = setHPDSettingObj.SetElipticHPDSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szFaceSensing)
                        {
                            nRetVal = setHPDSettingObj.SetHPDFaceSensingSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szApproachWithExtDisp)
                        {
                            nRetVal = setHPDSettingObj.SetHPDApproachWithExternalDisplay(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szLeaveWithExtDisp)
                        {
                            nRetVal = setHPDSettingObj.SetHPDLeaveWithExternalDisplay(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szADWithExtDisp)
                        {
                            nRetVal = setHPDSettingObj.SetHPDAdaptiveDimmingWithExternalDisplay(payloadSettingObj.Value);
                        }
                    }
                    // The reply carries only the last matched setter's return code; earlier codes
                    // from the same request, including failures, are overwritten.
                    CommonResponse smartSenseResponseObj = new CommonResponse();
                    smartSenseResponseObj.Value = nRetVal.ToString();
                    resp.Payload = smartSenseResponseObj.ToJson();
                    resp.ErrorDesc = "Success";
                }
            }
            catch (Exception)
            {
                resp.ErrorCode = 3;
            }
            return resp;
        }

        /// <summary>
        /// Uses the same blocking and all-or-nothing error handling as GetHandler, over the three
        /// advanced reads.
        /// </summary>
        public static Response GetAdvancedHandler(string payload, Action<Response> progressCallback = null)
        {
            Response resp = new Response();

            try
            {
                SmartSenseSettingsResponse smartSenseSettingsResponse = new SmartSenseSettingsResponse();
                foreach (Setting setting in RunGetAdvancedSettingTasks().Result)
                {
                    smartSenseSettingsResponse.SettingList.Add(setting);
                }
                resp.Payload = smartSenseSettingsResponse.ToJson();
                resp.ErrorDesc = "Success";
            }
            catch (Exception)
            {
                resp.ErrorCode = 3;
            }
            return resp;
        }

        /// <summary>
        /// Runs three reads concurrently on one GetAdvancedHPDSettings instance; results come back
        /// in the order VideoPause, CameraAssistCapability, CameraDetectAssist.
        /// </summary>
        private static async Task<Setting[]> RunGetAdvancedSettingTasks()
        {
            GetAdvancedHPDSettings getAdvancedHPDSettingObj = new GetAdvancedHPDSettings();
            Task<Setting> VideoPause = Task.Run(() => getAdvancedHPDSettingObj.getVideoSetting());
            Task<Setting> CameraAssistCapability = Task.Run(() => getAdvancedHPDSettingObj.getCameraDetectAssistCapability());
            Task<Setting> CameraDetectAssist = Task.Run(() => getAdvancedHPDSettingObj.getCameraDetectAssistSetting());
            return await Task.WhenAll(VideoPause, CameraAssistCapability, CameraDetectAssist);
        }

        /// <summary>
        /// Follows the same flow and error rules as SetHandler, also writing through SetHPDSetting,
        /// but acts only on the video pause and camera detect assist keys. Every other key,
        /// including those SetHandler accepts, is ignored, and if nothing matches the reported
        /// value is 0.
        /// </summary>
        public static Response SetAdvancedHandler(string payload, Action<Response> progressCallback = null)
        {
            Response resp = new Response();
            ErrorCodeType errorCdeType = ErrorCodeType.Unknown;

            int nRetVal = 0;
            SmartSenseResponseAgent smartSenseResponseAgent = new SmartSenseResponseAgent();
            SetHPDSetting setHPDSettingObj = new SetHPDSetting();

            try
            {
                if (string.IsNullOrEmpty(payload))
                {
                    resp.ErrorCode = (int)errorCdeType;
                    return resp;
                }

                SmartSenseSettingsRequest payloadObj = SerializeUtil.Serialization<SmartSenseSettingsRequest>.FromJson(payload);

                if (payloadObj != null && payloadObj.SettingList != null)
                {
                    foreach (var payloadSettingObj in payloadObj.SettingList.FirstOrDefault().Setting)
                    {
                        if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szVideoPause)
                        {
                            nRetVal = setHPDSettingObj.SetVideoPauseSetting(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szCameraDetectAssist)
                        {
                            nRetVal = setHPDSettingObj.SetCameraDetectAssistSetting(payloadSettingObj.Value);
                        }
                    }
                    CommonResponse smartSenseResponseObj = new CommonResponse();
                    smartSenseResponseObj.Value = nRetVal.ToString();
                    resp.Payload = smartSenseResponseObj.ToJson();
                    resp.ErrorDesc = "Success";
                }
            }
            catch (Exception)
            {
                resp.ErrorCode = 3;
            }
            return resp;
        }

        /// <summary>
        /// Payload and progressCallback are not used, so every call sends the reset. The integer
        /// returned by SendHPDResetCommandToSSSvc is passed back as text, and an exception from it
        /// yields code 3.
        /// </summary>
        public static Response ResetHPDhandler(string payload, Action<Response> progressCallback = null)
        {
            Response resp = new Response();

            SetHPDSetting setHPDSettingObj = new SetHPDSetting();

            try
            {
                int nRetVal = setHPDSettingObj.SendHPDResetCommandToSSSvc();
                CommonResponse smartSenseResponseObj = new CommonResponse();
                smartSenseResponseObj.Value = nRetVal.ToString();
                resp.Payload = smartSenseResponseObj.ToJson();
                resp.ErrorDesc = "Success";
            }
            catch (Exception)
            {
                resp.ErrorCode = 3;
            }
            return resp;
        }
    }
}
