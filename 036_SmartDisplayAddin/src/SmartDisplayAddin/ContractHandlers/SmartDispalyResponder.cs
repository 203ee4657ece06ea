/*
 * Static command handlers for display features: each takes a string payload, queries or drives the
 * native super-resolution, overclock and auto-brightness agents, and returns a Response whose
 * Payload is either a bare value such as "1" or a JSON string, with Type always Success. SRStatus
 * and OCStatus are shared static mirrors of the last state seen or set. SetSRState and SetOCState
 * report ON for state 2 and OFF for state 1 to AddinStatusMgr.Instance, and GetAbility reports ON
 * when it finds a feature already in state 2. InitSREvent and InitGPUOCEvent route the agents'
 * native log callbacks into the service log, and Uninstall sets OC mode 1 and SR state 100 before
 * each agent's own cleanup.
 */
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartDisplayAddin.AddinStatusMgrHandlers;
using SmartDisplayAddin.Entry.Dispatcher;
using SmartDisplayAddin.ContractHandlers;
using SmartDisplayAddin.ContractHandlers.AddinMgr;
using System;
using System.Runtime.InteropServices;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartDisplayAddin.ContractHandlers
{
    public class SmartDispalyResponder
    {
        /// <summary>
        /// Shared mirror of the super-resolution state: GetSRState copies native 1 or 2, SetSRState
        /// stores the requested 1, 2 or 100, and GetAbility sets 1 whenever the feature is
        /// supported and 2 when its native state is 2. Starts at 0.
        /// </summary>
        public static int SRStatus = 0;
        /// <summary>
        /// Shared mirror of the overclock state: GetOCState copies the native state, or 0 when OC
        /// isn't supported, SetOCState stores 1 or 2 only after the set succeeds, and GetAbility
        /// only ever raises it to 2.
        /// </summary>
        public static int OCStatus = 0;

        /// <summary>
        /// Builds one JSON summary of every feature's support and current state and, as side
        /// effects, updates SRStatus and OCStatus and reports features found in state 2 to
        /// AddinStatusMgr.
        /// </summary>
        public static Response GetAbility(string payload, Action<Response> progressCallback)
        {
            LogUtil.Logger.Info("GetAbility command");
            Response response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Success,
            };

            int adaptiveDisplayAbility = 0;
            int autoBrighness = 0, colorTempSwitch = 0;
            int superResolutionAbility = 0;
            int ocAbility = 0;
            int ocAbilityGeekLinkage = 0;
            int ocAbilityEPMLinkage = 0;
            int error_code = 0;

            // The native ability queries run only in a 64-bit process; on any other architecture
            // every ability stays 0, so the payload reports ability 0 and no SR or OC state.
            if (RuntimeInformation.ProcessArchitecture.ToString() == "X64")
            {
                adaptiveDisplayAbility = SmartAutoBrightnessAgent.GetInstance().GetAbility();
                autoBrighness = SmartAutoBrightnessAgent.GetInstance().GetAutoBrightnessAbility();
                colorTempSwitch = SmartAutoBrightnessAgent.GetInstance().GetColorTempAbility();
                superResolutionAbility = SmartSuperResolutionAgent.GetInstance().GetAbility();
                ocAbility = SmartOCAgent.GetInstance().GetAbility();
                ocAbilityGeekLinkage = SmartOCAgent.GetInstance().GetAbilityLinkageMode(1);
                ocAbilityEPMLinkage = SmartOCAgent.GetInstance().GetAbilityLinkageMode(2);

            }
            // Each flag becomes 1 only when the agent returned exactly 1; any other value, e.g. 2
            // or -1, is reported as 0.
            int auto_brighness_status = 0;
            if (adaptiveDisplayAbility == 1)
            {
                auto_brighness_status = 1;
            }

            int auto_brighness_switch = 0;
            if (autoBrighness == 1)
            {
                auto_brighness_switch = 1;
            }

            int color_temp_switch = 0;
            if (colorTempSwitch == 1)
            {
                color_temp_switch = 1;
            }

            // SR state is read only when SR is supported; SRStatus is set to 1 here and raised to
            // 2 below if the native state is 2, so on a supported machine it never keeps 0 or 100
            // after this call.
            int superResolutionStatus = 0;
            if(superResolutionAbility == 1)
            {
                superResolutionStatus = SmartSuperResolutionAgent.GetInstance().GetSRState();
                SRStatus = 1;
            }

            // OC state is read only when OC is supported; unlike SR, OCStatus is left alone unless
            // the state is 2.
            int ocAbilityStatus = 0;
            if (ocAbility == 1)
            {
                ocAbilityStatus = SmartOCAgent.GetInstance().GetOCState();
            }

            // Overall ability counts only adaptive display, super resolution and overclock;
            // auto-brightness or color-temperature support alone leaves it 0.
            int ability = 0;
            if(adaptiveDisplayAbility == 1 || superResolutionAbility == 1 || ocAbility == 1)
            {
                ability = 1;
            }
            // Queried outside the architecture check, so isPower is reported on every process
            // architecture.
            int isPower = 0;
            if (SmartOCAgent.GetInstance().IsXPowerMachine())
            {
                isPower = 1;
            }

            if (superResolutionStatus == 2)
            {
                SRStatus = 2;
            }

            if (ocAbilityStatus == 2)
            {
                OCStatus = 2;
            }

            LogUtil.Logger.Info(string.Format("adaptiveDisplayAbility: {0}, ocAbility: {1}", adaptiveDisplayAbility, ocAbility));
            LogUtil.Logger.Info(string.Format("superResolutionStatus: {0}, ocAbilityStatus: {1}", superResolutionStatus, ocAbilityStatus));

            // Only the ON direction is reported here; a feature found in state 1 produces no OFF
            // request from this handler.
            if(superResolutionStatus == 2)
            {
                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.SuperResolution, AddinRequest.ON);
            }

            if (ocAbilityStatus == 2)
            {
                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.OverClock, AddinRequest.ON);
            }
            // F2001 and F1003 carry the raw native states (0 when unsupported), F2005, F2007 and
            // F2008 are the 0/1 flags above, and error_code is always 0; e.g. SR state 2 and OC
            // state 1 on x64 give "ability":1, "F2001":2, "F1003":1.
            JObject resJson = new JObject
            {
                ["ability"] = ability,
                ["F2005"] = auto_brighness_status,
                ["F2007"] = auto_brighness_switch,
                ["F2008"] = color_temp_switch,
                ["F2001"] = superResolutionStatus,
                ["F1003"] = ocAbilityStatus,
                ["isPower"] = isPower,
                ["geek_oc_ability"] = ocAbilityGeekLinkage,
                ["epm_oc_ability"] = ocAbilityEPMLinkage,
                ["error_code"] = error_code,  
            };
            // JObject.ToString() yields indented, multi-line JSON, unlike the single-line
            // String.Format payloads of GetOCState and GetITSPowerMode.
            response.Payload = resJson.ToString();
            LogUtil.Logger.Info(response.Payload);
            return response;
        }

        /// <summary>
        /// Removing before adding keeps exactly one subscription of the handler, so repeated
        /// initialization doesn't duplicate log lines; removing a handler that isn't attached does
        /// nothing.
        /// </summary>
        internal static void InitSREvent()
        {
            SmartSuperResolutionAgent.EventLogChanged -= new SmartSuperResolutionAgent.DeleLogCallback(SRAgent_EventLog);
            SmartSuperResolutionAgent.EventLogChanged += new SmartSuperResolutionAgent.DeleLogCallback(SRAgent_EventLog);
        }

        /// <summary>
        /// Same remove-then-add pattern for the overclock agent's log event.
        /// </summary>
        internal static void InitGPUOCEvent()
        {
            SmartOCAgent.EventLogChanged -= new SmartOCAgent.DeleLogCallback(GPUOCAgent_EventLog);
            SmartOCAgent.EventLogChanged += new SmartOCAgent.DeleLogCallback(GPUOCAgent_EventLog);
        }

        private static void GPUOCAgent_EventLog(string wlog)
        {
            LogUtil.Logger.Info("GPUOC log = " + wlog);
        }

        private static void SRAgent_EventLog(string wlog)
        {
            LogUtil.Logger.Info("SR log = " + wlog);
        }

        /// <summary>
        /// Maps the exact payload strings "1", "2" and "100" to native SR states; anything else,
        /// including " 2" with a space, changes nothing, yet every call answers Success with
        /// payload "true".
        /// </summary>
        public static Response SetSRState(string payload, Action<Response> progressCallback)
        {
            LogUtil.Logger.Info("SetSRState command ");

            if (payload == "1")
            {
                SRStatus = 1;
                SmartSuperResolutionAgent.GetInstance().SetSRState(1);
                // State 1 is reported as OFF and state 2 as ON, matching SetOCState's handling of
                // modes 1 and 2.
                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.SuperResolution, AddinRequest.OFF);
            }
            else if (payload == "2")
            {
                SRStatus = 2;
                SmartSuperResolutionAgent.GetInstance().SetSRState(2);
                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.SuperResolution, AddinRequest.ON);
            }
            else if (payload == "100")
            {
                // 100 is stored and forwarded but not reported to AddinStatusMgr; Uninstall sends
                // the same value.
                SRStatus = 100;
                SmartSuperResolutionAgent.GetInstance().SetSRState(100);
            }
            LogUtil.Logger.Info(payload);
            Response response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = "true",
                Type = ResponseType.Success,
            };
            return response;
        }

        /// <summary>
        /// Answers "0" when SR isn't supported, "1" or "2" mirroring the native state and copying
        /// it into SRStatus, and "3" for any other native state, which leaves SRStatus unchanged.
        /// </summary>
        public static Response GetSRState(string payload, Action<Response> progressCallback)
        {
            LogUtil.Logger.Info("GetSRState ");
            Response response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Success,
            };

            int adaptiveDisplayAbility = SmartSuperResolutionAgent.GetInstance().GetAbility();
            if (adaptiveDisplayAbility != 1)
            {
                response.Payload = "0";
            }
            else
            {
                int srStatus = SmartSuperResolutionAgent.GetInstance().GetSRState();
                if (srStatus == 2)
                {
                    response.Payload = "2";
                    SRStatus = 2;
                }
                else if (srStatus == 1)
                {
                    response.Payload = "1";
                    SRStatus = 1;
                }
                else
                {
                    response.Payload = "3";
                }
            }

            LogUtil.Logger.Info(response.Payload);
            return response;
        }

        /// <summary>
        /// Expects a JSON object such as {"F1003":"2","gpu":"150","vram":"300","oc_mode":"1"}; with
        /// oc_mode above 0 it uses the extended per-mode call and answers with that mode's JSON and
        /// the call's error code, otherwise it uses the plain call and answers "true" with error
        /// code 0.
        /// </summary>
        public static Response SetOCState(string payload, Action<Response> progressCallback)
        {
            LogUtil.Logger.Info("[SetOCState] enter,payload is:" + payload);
            int oc_mode = 0;
            int result = 0;
            bool actionResult = true;
            int ocMode = 0;
            string json_str;
            try
            {
                // A payload that isn't a JSON object, lacks F1003, gpu or vram, or holds
                // non-numeric values throws here and lands in the catch below before anything is
                // sent to the agent.
                var req_obj = (JObject)JsonConvert.DeserializeObject(payload);
                string F1003 = req_obj["F1003"].ToString();
                string gpu = req_obj["gpu"].ToString();
                string vram = req_obj["vram"].ToString();
                string qtyMode = "0";
                // oc_mode is optional and defaults to 0, which selects the plain SetOCState path.
                if(req_obj["oc_mode"] != null)
                {
                    qtyMode = req_obj["oc_mode"].ToString();
                }
                ocMode = Convert.ToInt32(F1003);
                int gpu_freq = Convert.ToInt32(gpu);
                int vram_freq = Convert.ToInt32(vram);
                oc_mode = Convert.ToInt32(qtyMode);

                // Only the extended call returns a result; the plain call's outcome isn't checked,
                // so actionResult stays true on that path.
                if (oc_mode > 0)
                {
                    result = SmartOCAgent.GetInstance().SetOCStateEx(oc_mode, ocMode, gpu_freq, vram_freq);
                    actionResult = result == 0;
                }
                else
                {
                    SmartOCAgent.GetInstance().SetOCState(ocMode, gpu_freq, vram_freq);
                }

                // On success, mode 2 sets OCStatus to 2 and reports ON, mode 1 sets 1 and reports
                // OFF; other modes reach the agent but leave OCStatus and AddinStatusMgr
                // untouched, and a failed extended call changes neither.
                if (actionResult)
                {
                    if (ocMode == 2)
                    {
                        OCStatus = 2;
                        AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.OverClock, AddinRequest.ON);
                    }
                    else if (ocMode == 1)
                    {
                        OCStatus = 1;
                        AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.OverClock, AddinRequest.OFF);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed; the response below is still built from
                // whatever oc_mode and result were reached before the throw, so a parse failure
                // answers "true" with error code 0.
                LogUtil.Logger.Info("SetOCState Exception " + e.Message);
            }

            json_str = "true";
            if (oc_mode > 0)
            {
                string retjson = GetSetOCStateJsonStr(oc_mode, result, ocMode);
                if ("" != retjson)
                {
                    json_str = retjson;
                }
            }
            // Example: oc_mode 1 with SetOCStateEx returning 5 gives ErrorCode 5, ErrorDesc
            // "Failed" and a payload whose error_code is 5, while Type stays Success; with oc_mode
            // 0 the code is always 0.
            int setOCRet = oc_mode > 0 ? result : 0;
            Response response = new Response
            {
                ErrorCode = setOCRet,
                ErrorDesc = setOCRet == 0 ? "Succeed" : "Failed",
                Payload = json_str,
                Type = ResponseType.Success,
            };
            LogUtil.Logger.Info(json_str);
            return response;
        }

        /// <summary>
        /// Answers with the flat OC payload or, when either linkage mode is available, with the
        /// per-mode JSON from GetGetOCStateJsonStr; OCStatus is refreshed from the native state, or
        /// reset to 0 when OC isn't supported.
        /// </summary>
        public static Response GetOCState(string payload, Action<Response> progressCallback)
        {
            LogUtil.Logger.Info("[GetOCState] Enter...");
            int ocAbility = SmartOCAgent.GetInstance().GetAbility();
            int ocAbilityGeekLinkage = SmartOCAgent.GetInstance().GetAbilityLinkageMode(1);
            int ocAbilityEPMLinkage = SmartOCAgent.GetInstance().GetAbilityLinkageMode(2);
            LogUtil.Logger.Info(string.Format("[GetOCState]  ability is:{0}," +
                "ocAbilityGeekLinkage is:{1},ocAbilityEPMLinkage is:{2}.",ocAbility, ocAbilityGeekLinkage,
                ocAbilityEPMLinkage));
            Response response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Success,
            };
            int gpu = 0, vram = 0;
            int gpu_basefreq = 0, gpu_default_oc = 0, gpu_max_oc = 0;
            int vram_basefreq = 0, vram_default_oc = 0, vram_max_oc = 0;
            int ocStatus = 0;

            if (ocAbility == 1)
            {
                ocStatus = SmartOCAgent.GetInstance().GetOCState();
                OCStatus = ocStatus;
            }
            else
            {
                OCStatus = 0;
            }
            // Frequencies are read whatever the ability, while F1003 stays 0 when OC isn't
            // supported.
            SmartOCAgent.GetInstance().GetOCParam(ref gpu, ref gpu_basefreq, ref gpu_default_oc, ref gpu_max_oc, ref vram, ref vram_basefreq, ref vram_default_oc, ref vram_max_oc);
            // Doubled braces are literal braces in String.Format, giving one line such as
            // {"F1003":2,"gpu":...,"vram_max_oc":...} with F1003 first and eight integer fields
            // after it.
            response.Payload = String.Format("{{\"F1003\":{0}," +
                            "\"gpu\":{1},\"gpu_basefreq\":{2},\"gpu_default_oc\":{3},\"gpu_max_oc\":{4}," +
                            "\"vram\":{5},\"vram_basefreq\":{6},\"vram_default_oc\":{7},\"vram_max_oc\":{8}}}",
                            ocStatus, 
                            gpu, gpu_basefreq, gpu_default_oc, gpu_max_oc, 
                            vram, vram_basefreq, vram_default_oc, vram_max_oc);

            // add oc_mode_xx fileds
            if(ocAbilityGeekLinkage > 0 || ocAbilityEPMLinkage > 0)
            {
                // The replacement keeps the same top-level keys but fixed at 0, including F1003,
                // and moves per-mode frequencies into nested objects.
                string retjson = GetGetOCStateJsonStr();
                if ("" != retjson)
                {
                    response.Payload = retjson;
                }
            }
            LogUtil.Logger.Info(response.Payload);
            return response;
        }

        /// <summary>
        /// Builds the linkage-mode OC JSON: legacy keys fixed at 0, then for mode 2 (epm keys) and
        /// mode 1 (geek keys) the ability from GetOCStateEx and, when it is above 0, a nested
        /// settings object from GetOCParamEx, otherwise JSON null; itsmode and error_code 0 close
        /// it.
        /// </summary>
        public static string GetGetOCStateJsonStr()
        {
            string res = "";
            JObject resJson = new JObject();

            JObject xpwJson = new JObject();
            JObject epmJson = new JObject();
            JObject geekJson = new JObject();

            int gpu = 0, gpu_basefreq = 0, gpu_default_oc = 0, gpu_max_oc = 0;
            int vram = 0, vram_basefreq = 0, vram_default_oc = 0, vram_max_oc = 0;

            // Same keys as GetOCState's flat payload, all 0 here.
            resJson["F1003"] = 0;
            resJson["gpu"] = 0;
            resJson["gpu_basefreq"] = 0;
            resJson["gpu_default_oc"] = 0;
            resJson["gpu_max_oc"] = 0;
            resJson["vram"] = 0;
            resJson["vram_basefreq"] = 0;
            resJson["vram_default_oc"] = 0;
            resJson["vram_max_oc"] = 0;

            int ocAbility = SmartOCAgent.GetInstance().GetOCStateEx(2);
            resJson["epm_oc_ability"] = ocAbility;
            if (ocAbility > 0)
            {
                SmartOCAgent.GetInstance().GetOCParamEx(2, ref gpu, ref gpu_basefreq, ref gpu_default_oc, ref gpu_max_oc, ref vram, ref vram_basefreq, ref vram_default_oc, ref vram_max_oc);
                epmJson["gpu"] = gpu;
                epmJson["gpu_basefreq"] = gpu_basefreq;
                epmJson["gpu_default_oc"] = gpu_default_oc;
                epmJson["gpu_max_oc"] = gpu_max_oc;
                epmJson["vram"] = vram;
                epmJson["vram_basefreq"] = vram_basefreq;
                epmJson["vram_default_oc"] = vram_default_oc;
                epmJson["vram_max_oc"] = vram_max_oc;
            }
            else
            {
                epmJson = null;
            }
            resJson["epm_oc_settings"] = epmJson;

            // The same ref locals are reused for mode 1; the EPM values were already copied into
            // epmJson, and when mode 1 is unsupported geekJson becomes null, so no EPM numbers
            // appear in the geek object.
            ocAbility = SmartOCAgent.GetInstance().GetOCStateEx(1);
            resJson["geek_oc_ability"] = ocAbility;
            if (ocAbility > 0)
            {
                SmartOCAgent.GetInstance().GetOCParamEx(1, ref gpu, ref gpu_basefreq, ref gpu_default_oc, ref gpu_max_oc, ref vram, ref vram_basefreq, ref vram_default_oc, ref vram_max_oc);
                geekJson["gpu"] = gpu;
                geekJson["gpu_basefreq"] = gpu_basefreq;
                geekJson["gpu_default_oc"] = gpu_default_oc;
                geekJson["gpu_max_oc"] = gpu_max_oc;
                geekJson["vram"] = vram;
                geekJson["vram_basefreq"] = vram_basefreq;
                geekJson["vram_default_oc"] = vram_default_oc;
                geekJson["vram_max_oc"] = vram_max_oc;
            }
            else
            {
                geekJson = null;
            }
            resJson["geek_oc_settings"] = geekJson;

            // itsmode comes from the same GetITSMode query that GetITSPowerMode reports.
            int itsmode = SmartOCAgent.GetInstance().GetITSMode();
            resJson["itsmode"] = itsmode;
            resJson["error_code"] = 0;

            res = resJson.ToString();
            return res;
        }

        
        /// <summary>
        /// Builds the answer to an extended SetOCState: F1003 fixed at 0 with the requested mode
        /// echoed in F1003Echo, oc_mode echoed, oc_ability and oc_settings (or null) re-read for
        /// that mode after the set, and error_code carrying SetOCStateEx's result; e.g. oc_mode 2,
        /// ocMode 1, error 0 give "F1003":0, "F1003Echo":1, "oc_mode":2, "error_code":0.
        /// </summary>
        public static string GetSetOCStateJsonStr(int oc_mode, int error_code, int ocMode)
        {
            string res = "";
            JObject resJson = new JObject();
            JObject ocJson = new JObject();

            int gpu = 0, gpu_basefreq = 0, gpu_default_oc = 0, gpu_max_oc = 0;
            int vram = 0, vram_basefreq = 0, vram_default_oc = 0, vram_max_oc = 0;

            resJson["F1003"] = 0;
            resJson["F1003Echo"] = ocMode;
            resJson["gpu"] = 0;
            resJson["gpu_basefreq"] = 0;
            resJson["gpu_default_oc"] = 0;
            resJson["gpu_max_oc"] = 0;
            resJson["vram"] = 0;
            resJson["vram_basefreq"] = 0;
            resJson["vram_default_oc"] = 0;
            resJson["vram_max_oc"] = 0;
            resJson["oc_mode"] = oc_mode;

            int ocAbility = 0;
            ocAbility = SmartOCAgent.GetInstance().GetOCStateEx(oc_mode);
            resJson["oc_ability"] = ocAbility;
            if (ocAbility > 0)
            {
                SmartOCAgent.GetInstance().GetOCParamEx(oc_mode, ref gpu, ref gpu_basefreq, ref gpu_default_oc, ref gpu_max_oc, ref vram, ref vram_basefreq, ref vram_default_oc, ref vram_max_oc);
                ocJson["gpu"] = gpu;
                ocJson["gpu_basefreq"] = gpu_basefreq;
                ocJson["gpu_default_oc"] = gpu_default_oc;
                ocJson["gpu_max_oc"] = gpu_max_oc;
                ocJson["vram"] = vram;
                ocJson["vram_basefreq"] = vram_basefreq;
                ocJson["vram_default_oc"] = vram_default_oc;
                ocJson["vram_max_oc"] = vram_max_oc;
            }
            else
            {
                ocJson = null;
            }
            resJson["oc_settings"] = ocJson;

            resJson["error_code"] = error_code;

            res = resJson.ToString();
            return res;
        }

        /// <summary>
        /// "1" when IsXPowerMachine returns true, else "0"; if the query throws, Payload stays
        /// empty while ErrorCode is still 0 and Type Success.
        /// </summary>
        public static Response GetSupportXPower(string payload, Action<Response> progressCallback)
        {
            LogUtil.Logger.Info("GetSupportXPower ");
            Response response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Success,
            };

            try
            {
                bool isMOCDevice = SmartOCAgent.GetInstance().IsXPowerMachine();
                if (isMOCDevice)
                {
                    response.Payload = "1";
                }
                else
                {
                    response.Payload = "0";
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("GetSupportXPower Exception " + e.Message);
            }

            LogUtil.Logger.Info(response.Payload);
            return response;
        }

        /// <summary>
        /// Payload is one line such as {"itsmode":3,"powermode":1} built with literal doubled
        /// braces; on an exception it stays empty with ErrorCode 0.
        /// </summary>
        public static Response GetITSPowerMode(string payload, Action<Response> progressCallback)
        {
            LogUtil.Logger.Info("GetITSPowerMode ");
            Response response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Success,
            };

            try
            {
                int mode = SmartOCAgent.GetInstance().GetITSMode();
                int powermode = SmartOCAgent.GetInstance().GetPowerMode();
                response.Payload = string.Format("{{\"itsmode\":{0},\"powermode\":{1}}}", mode, powermode);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("GetITSPowerMode Exception " + e.Message);
            }

            LogUtil.Logger.Info(response.Payload);
            return response;
        }

        /// <summary>
        /// "1" only when GetIsSMBMachine returns exactly 1; any other value gives "0", and an
        /// exception leaves Payload empty.
        /// </summary>
        public static Response GetIsSMBMachine(string payload, Action<Response> progressCallback)
        {
            LogUtil.Logger.Info("GetIsSMBMachine ");
            Response response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Success,
            };

            try
            {
                int ret = SmartOCAgent.GetInstance().GetIsSMBMachine();
                if (ret == 1)
                {
                    response.Payload = "1";
                }
                else
                {
                    response.Payload = "0";
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("GetIsSMBMachine Exception " + e.Message);
            }

            LogUtil.Logger.Info(response.Payload);
            return response;
        }

        /// <summary>
        /// Puts OC into mode 1 with zero GPU and VRAM values and SR into state 100, values the set
        /// handlers also accept, before each agent's own Uninstall; AddinStatusMgr is not told and
        /// SRStatus and OCStatus are not changed.
        /// </summary>
        public static void Uninstall()
        {
            LogUtil.Logger.Info("Uninstall--SetOCState close");
            SmartOCAgent.GetInstance().SetOCState(1, 0, 0);
            SmartOCAgent.GetInstance().Uninstall();

            // If the SR plugin failed its signature check, SetSRState does nothing here while the
            // agent's Uninstall still removes its registry key.
            SmartSuperResolutionAgent.GetInstance().SetSRState(100);
            SmartSuperResolutionAgent.GetInstance().Uninstall();

            // The camera agent is reset last, after both display features are handled.
            SECameraAgent.GetInstance().Reset();
            LogUtil.Logger.Info("Uninstall--SetSRState close ");
        }
    }
}
