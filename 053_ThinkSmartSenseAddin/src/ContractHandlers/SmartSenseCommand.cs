/*
 * Serves general SmartSense setting requests with the same pattern as the HPD handlers: GetHandler
 * reads eight settings in parallel and returns them as one JSON list, and SetHandler decodes a
 * JSON request and forwards each known key to a SetSmartSenseSetting call. Both block the caller
 * until their work ends, set "Success" only after completing, and report any exception as error
 * code 3 with no payload. Nothing is shared between calls; each call builds its own reader or
 * writer.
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
    public static class SmartSenseCommand
    {
        /// <summary>
        /// Delegates are bound once to the two handlers so they can be passed as
        /// RequestDispatcher.CommandHandler values.
        /// </summary>
        public static readonly RequestDispatcher.CommandHandler GetCommand = GetHandler;

        public static readonly RequestDispatcher.CommandHandler SetCommand = SetHandler;

        /// <summary>
        /// Blocks on .Result; one failing read makes the whole call return code 3 with no settings
        /// at all.
        /// </summary>
        public static Response GetHandler(string payload, Action<Response> progressCallback = null)
        {
            Response resp = new Response();

            try
            {
                SmartSenseSettingsResponse smartSenseSettingsResponse = new SmartSenseSettingsResponse();
                foreach (Setting setting in RunGetSettingTasks().Result)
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
        /// Eight reads run at once on thread-pool threads sharing one GetSmartSenseSettings
        /// instance; the returned array, and so the JSON list, follows the Task.WhenAll argument
        /// order.
        /// </summary>
        private static async Task<Setting[]> RunGetSettingTasks()
        {
            GetSmartSenseSettings getSmartSenseSettingObj = new GetSmartSenseSettings();

            Task<Setting> InterfaceVersion = Task.Run(() => getSmartSenseSettingObj.getInterfaceVersion());
            Task<Setting> DCDisplayTimerNever = Task.Run(() => getSmartSenseSettingObj.isDcDisplayTimerNever());
            Task<Setting> SmartSenseStatus = Task.Run(() => getSmartSenseSettingObj.getSmartSenseFeatureSetting());
            Task<Setting> WalkingMode = Task.Run(() => getSmartSenseSettingObj.getWalkingModeSetting());
            Task<Setting> BrowsingMode = Task.Run(() => getSmartSenseSettingObj.getBrowsingModeSetting());
            Task<Setting> BrowsingTime = Task.Run(() => getSmartSenseSettingObj.getBrowsingModeTime());
            Task<Setting> FacedownMode = Task.Run(() => getSmartSenseSettingObj.getFacedownModeSetting());
            Task<Setting> HPDMode = Task.Run(() => getSmartSenseSettingObj.getIRHPDSetting());

            return await Task.WhenAll(InterfaceVersion, DCDisplayTimerNever, SmartSenseStatus, WalkingMode, BrowsingMode,
                BrowsingTime, FacedownMode, HPDMode);
        }

        /// <summary>
        /// A null or empty payload returns the Unknown code; a payload that decodes to null or
        /// lacks SettingList returns a response with nothing set; an empty SettingList throws at
        /// .Setting and yields code 3. Only the first SettingList entry is processed.
        /// </summary>
        public static Response SetHandler(string payload, Action<Response> progressCallback = null)
        {
            Response resp = new Response();
            ErrorCodeType errorCdeType = ErrorCodeType.Unknown;

            int nRetVal = 0;
            SetSmartSenseSetting setSmartSenseSettingObj = new SetSmartSenseSetting();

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
                    // Keys are compared by exact, case-sensitive equality, and unmatched keys are
                    // skipped without touching nRetVal.
                    foreach (var payloadSettingObj in payloadObj.SettingList.FirstOrDefault().Setting)
                    {
                        // Enable and disable have their own setter; every other key below goes
                        // through SmartSenseModeSetting with a fixed mode name as its first
                        // argument, so a new mode key needs its matching name string there.
                        if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szIsSmartSenseEnabled)
                        {
                            nRetVal = setSmartSenseSettingObj.SmartSenseEnableDisable(payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szWalkingMode)
                        {
                            nRetVal = setSmartSenseSettingObj.SmartSenseModeSetting("Walking", payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szFacedownMode)
                        {
                            nRetVal = setSmartSenseSettingObj.SmartSenseModeSetting("Facedown", payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szBrowsingMode)
                        {
                            nRetVal = setSmartSenseSettingObj.SmartSenseModeSetting("Browsing", payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szBrowsingModeTime)
                        {
                            nRetVal = setSmartSenseSettingObj.SmartSenseModeSetting("BrowsingTime", payloadSettingObj.Value);
                        }
                        else if (payloadSettingObj.Key == SmartSenseContractConstants.Get.szHPD)
                        {
                            nRetVal = setSmartSenseSettingObj.SmartSenseModeSetting("HPD", payloadSettingObj.Value);
                        }
                    }
                    // Only the last matched setter's result is returned; with no matching key the
                    // value is 0.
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
    }
}
