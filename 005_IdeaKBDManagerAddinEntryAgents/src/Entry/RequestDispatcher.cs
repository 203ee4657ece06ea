using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Contract;
using IdeaKBDManagerAddin.Entry.Agents;
using IdeaKBDManagerAddin.PayloadTypes.UserDefinedKey;
using Newtonsoft.Json;
using UserDefinedKeyAgent = IdeaKBDManagerAddin.Entry.Agents.UserDefinedKeyAgent;

namespace IdeaKBDManagerAddin.Entry
{
    /// <summary>
    /// Contract SystemUtilities.IdeaKBDManager.UserDefinedKey: Get-UserDefinedKey (the heartbeat addin's call); the
    /// other commands are the agent's method names.
    /// </summary>
    public static class RequestDispatcher
    {
        public const string ContractName = "SystemUtilities.IdeaKBDManager.UserDefinedKey";

        private static readonly Dictionary<string, Func<string, object>> Commands = new Dictionary<string, Func<string, object>>
        {
            ["Get-UserDefinedKey"] = payload => UserDefinedKeyAgent.Instance.GetUserDefinedKeyPayload(),
            ["SetUserDefinedKeyPayload"] = payload =>
            {
                UserDefinedKeyAgent.Instance.InitForAppSelectorDlg();
                return UserDefinedKeyAgent.Instance.SetUserDefinedKeyPayload(JsonConvert.DeserializeObject<UserDefinedKeyRequestPayload>(payload ?? string.Empty));
            },
            ["SetUserDefinedKeyActionChangePayload"] = payload => UserDefinedKeyAgent.Instance.SetUserDefinedKeyActionChangePayload(JsonConvert.DeserializeObject<UserDefinedKeyRequestPayload>(payload ?? string.Empty)),
            ["Uninstall"] = payload =>
            {
                UserDefinedKeyAgent.Instance.Uninstall();
                return true;
            },
        };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                if (req.Contract == ContractName && Commands.TryGetValue(req.Command ?? string.Empty, out var command))
                {
                    // The id of the request being handled, which 010's file security agent writes with the security
                    // info of a launch application, reading it from 010's dispatcher.
                    ThinkKBDAddin.Entry.RequestDispatcher.clientID = req.Id ?? string.Empty;
                    return new Response { Type = ResponseType.Success, Payload = JsonConvert.SerializeObject(command(req.Payload)), ErrorCode = 0, ErrorDesc = "Success" };
                }

                return new Response { Type = ResponseType.ProtocolError, ErrorCode = 404, ErrorDesc = req.Contract + "-" + req.Command + " is not supported" };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("HandleRequest: " + ex.Message);
                return new Response { Type = ResponseType.ProtocolError, ErrorCode = 500, ErrorDesc = ex.Message };
            }
        }
    }
}
