/*
 * Routes smart gesture contract requests to the agent singleton. 'Get-AllSettings' is answered
 * with six settings plus ErrorCode from the agent's current state, 'Set-Settings' applies each
 * recognized key through SetFeatureStatus, and other commands get 404. Payloads are
 * SGSettingsResponse objects serialized with ToJson.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.ImController.Contracts.SystemManagement.SmartGesture;
using System;
using Newtonsoft.Json;

namespace SmartInteractAddin.ContractHandlers.SmartGesture
{
    public class SmartGestureResponder
    {
        public static Response HandleCommand(Request request, Action<Response> reportProgress)
        {
            LogUtil.Logger.Info("SG handle command " + request.Command);
            
            // The reply starts as success; only an unknown command changes the code, and its
            // payload stays empty.
            Response response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Stage
            };
            
            switch (request.Command)
            {
                case "Get-AllSettings":
                    response.Payload = GetAllSettings().ToJson();
                    // GetAllSettings has already run, so the agent exists; the text is "Succeed"
                    // or the reason from the last Initialize, Recover or Reset.
                    response.ErrorDesc = SmartGestureAgent.GetInstance().ErrorDescription;
                    break;
                case "Set-Settings":
                    response.Payload = SetSettings(request.Payload).ToJson();
                    break;
                default:
                    response.ErrorCode = 404;
                    response.ErrorDesc = "CommandNotSupported";
                    break;
            }


            return response;
        }

        private static SGSettingsResponse GetAllSettings()
        {
            
            SGSettingsResponse sGSettingsResponse = new SGSettingsResponse();

            {
                int padCap = 0;
                int panelCap = 0;
                int tofCap = 0;
                // GetFeatureStatus overwrites all six defaults; a default is reported only if that
                // call fails before assigning it.
                int padStatus = 1;//set default value as 1
                int panelStatus = 1;
                int tofStatus = 0;
                SmartGestureAgent.GetInstance().GetFeatureStatus(ref padCap, ref panelCap, ref tofCap, ref padStatus, ref panelStatus, ref tofStatus);
                // The ErrorCode entry in the payload is always 0, separate from
                // response.ErrorCode.
                sGSettingsResponse.SettingList.Add(new Setting() { Key = "ErrorCode", Value = 0 });

                
                sGSettingsResponse.SettingList.Add(new Setting() { Key = "Touchpad", Value = padStatus });
                sGSettingsResponse.SettingList.Add(new Setting() { Key = "TouchpadSupported", Value = padCap });
                sGSettingsResponse.SettingList.Add(new Setting() { Key = "Touchscreen", Value = panelStatus });
                sGSettingsResponse.SettingList.Add(new Setting() { Key = "TouchscreenSupported", Value = panelCap });
                sGSettingsResponse.SettingList.Add(new Setting() { Key = "AirGesture", Value = tofStatus });
                sGSettingsResponse.SettingList.Add(new Setting() { Key = "AirGestureSupported", Value = tofCap });

                
            }

            return sGSettingsResponse;
        }
        private static SGSettingsResponse SetSettings(string payload)
        {
            SGSettingsResponse sGSettingsResponse = new SGSettingsResponse();

            {
                // Settings are applied in list order, each SetFeatureStatus taking the lock and
                // pausing 200 ms; unknown keys are ignored.
                SGSettingsRequest sGSettingRequest = JsonConvert.DeserializeObject<SGSettingsRequest>(payload);
                for (int i = 0; i < sGSettingRequest.SettingList.Count; i++)
                {
                    switch (sGSettingRequest.SettingList[i].Key)
                    {
                        case "Touchpad":
                            // The bool result is not checked, so a rejected change still gets a
                            // reply with ErrorCode 0.
                            SmartGestureAgent.GetInstance().SetFeatureStatus((int)SmartGestureType.SGPAD, sGSettingRequest.SettingList[i].Value);
                            break;
                        case "Touchscreen":
                            SmartGestureAgent.GetInstance().SetFeatureStatus((int)SmartGestureType.SGPanel, sGSettingRequest.SettingList[i].Value);
                            break;
                        case "AirGesture":
                            {
                                SmartGestureAgent.GetInstance().SetFeatureStatus((int)SmartGestureType.SGAirGesture, sGSettingRequest.SettingList[i].Value);
                                break;
                            }

                    }

                }

                sGSettingsResponse.SettingList.Add(new Setting() { Key = "ErrorCode", Value = 0});
            }

            return sGSettingsResponse;
        }
    }
}
