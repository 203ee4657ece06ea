/*
 * Maps each contract command to a call on the ZeroTouchAgent singleton and returns a Response that
 * starts as success with an empty RawData payload. Get-Settings and Get-HPDStatus return the
 * agent's JSON. Set-Settings applies a list of name/value pairs. Three commands are forwarded
 * unchanged to the driver's request handler. Get-HPDDistanceDefinition combines two driver queries
 * into one object. Any other command returns 404.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using SmartInteractAddin.PayloadTypes.ZeroTouch;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities;

namespace SmartInteractAddin.ContractHandlers.ZeroTouch
{
    public static class ZeroTouchResponder
    {
        public static Response HandleCommand(Request request, Action<Response> reportProgress)
        {
            Logger.Info("ZeroTouch handle command " + request.Command);
            var response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.RawData
            };

            switch (request.Command)
            {
                case ("Get-Settings"):
                    {
                        response.Payload = ZeroTouchAgent.GetInstance().GetSettings();
                    }
                    break;
                case ("Set-Settings"):
                    {
                        var settingItem = JsonConvert.DeserializeObject<GetSettingsResponse>(request.Payload);
                        // A payload that deserializes to null leaves the default success response
                        // with an empty payload.
                        if (settingItem == null)
                        {
                            break;
                        }

                        long ret = 0;
                        foreach (var setting in settingItem.SettingList)
                        {
                            ret = ZeroTouchAgent.GetInstance().SetSettings(setting.Key, setting.Value);
                            // Only -255, meaning no client, stops the loop; -1 and -2 do not, and
                            // the next item overwrites ret. For example, codes -2 then 0 end with
                            // ret 0 and payload true.
                            if (ret == -255)
                            {
                                response.ErrorCode = -1;
                                response.ErrorDesc = $"SetSettings:{setting.Key} - {setting.Value}";
                                break;
                            }
                        }
                        // Only the last item's code decides the payload, and an empty SettingList
                        // leaves ret at 0, which gives true.
                        response.Payload = ret == 0 ? "true" : "false";
                        break;
                    }
                case ("Get-HPDStatus"):
                    {
                        response.Payload = ZeroTouchAgent.GetInstance().GetHPDStatus(request.Payload);
                    }
                    break;
                case ("Set-HPDStatus"): //pass through to driver
                case ("Get-PresenceLeaveWaitTimeVal"): //pass through to driver
                case ("Get-ExtendCapabilities"): //pass through to driver
                    {
                        // A null payload is replaced with an empty string before forwarding.
                        if (request.Payload == null)
                            request.Payload = string.Empty;
                        var ir = new InternalRequest() { Command = request.Command, Payload = request.Payload };

                        string isrt = ZeroTouchAgent.GetInstance().HandleRequest(ir.ToJson());
                        // When a reply is parsed, the driver's ErrorCode, ErrorDesc and Payload
                        // replace the default response fields unchanged.
                        if (isrt != null)
                        {
                            var ret = Evritra.VantageService.Utilities.SerializeUtil.Serialization<InternalResponse>.FromJson(isrt);

                            response.ErrorCode = ret.ErrorCode;
                            response.ErrorDesc = ret.ErrorDesc;
                            response.Payload = ret.Payload;
                        }
                    }
                    break;
                case ("Get-HPDDistanceDefinition"):
                    {
                        var distanceDefinition = new HPDDistanceDefiniation();

                        // Queried once with the payload Approach and once with Leave, and each
                        // reply fills its own dictionary only when its ErrorCode is 0.
                        var ir = new InternalRequest() { Command = request.Command, Payload = "Approach" };
                        string isrt = ZeroTouchAgent.GetInstance().HandleRequest(ir.ToJson());
                        if (isrt != null)
                        {
                            var ret = Evritra.VantageService.Utilities.SerializeUtil.Serialization<InternalResponse>.FromJson(isrt);
                            if (ret.ErrorCode == 0)
                            {
                                distanceDefinition.approach = JsonConvert.DeserializeObject<Dictionary<string, string>>(ret.Payload);
                            }
                            response.ErrorCode = ret.ErrorCode;
                            response.ErrorDesc = ret.ErrorDesc;
                        }

                        ir = new InternalRequest() { Command = request.Command, Payload = "Leave" };
                        isrt = ZeroTouchAgent.GetInstance().HandleRequest(ir.ToJson());
                        if (isrt != null)
                        {
                            var ret = Evritra.VantageService.Utilities.SerializeUtil.Serialization<InternalResponse>.FromJson(isrt);
                            if (ret.ErrorCode == 0)
                            {
                                distanceDefinition.leave = JsonConvert.DeserializeObject<Dictionary<string, string>>(ret.Payload);
                            }
                            // The first non-zero code is kept: Approach 0 and Leave 5 give 5,
                            // while Approach 3 and Leave 0 keep 3.
                            if (response.ErrorCode == 0)
                            {
                                response.ErrorCode = ret.ErrorCode;
                                response.ErrorDesc = ret.ErrorDesc;
                            }
                        }

                        // The payload is always serialized, even when a query failed and left its
                        // dictionary at its default value.
                        response.Payload = JsonConvert.SerializeObject(distanceDefinition);
                    }
                    break;
                default:
                    {
                        response.ErrorCode = 404;
                        response.ErrorDesc = "CommandNotSupported";
                    }
                    break;
            }

            return response;
        }
    }
}
