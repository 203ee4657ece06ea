/*
 * Stops the widget host on request. It reports progress to an optional callback, asks the running
 * host to quit over the host-control contract, and kills the host process when that request does
 * not succeed. The handler reports success whether the host quit on request or was killed. Only an
 * exception from the RPC, the kill or the logging yields a Failed response, carrying the exception
 * message as JSON.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using WidgetShared;
using WidgetShared.Model;
using WidgetShared.Utilities;
using AlraNix.Util;
using AlraNix.Model;

namespace AlraNix.ContractHandlers
{
    public class DisableCommand
    {
        /// <summary>
        /// The payload is not read, so every Disable request behaves the same.
        /// </summary>
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Info("[Handle] Disable Command Handle begin.");
            Response response = new Response { Payload = string.Empty, Type = ResponseType.Success };
            try
            {
                // The "received" progress message goes out before the quit request, so a caller
                // sees an acknowledgement even if the host call then blocks or throws.
                if (progressCallback != null)
                {
                    Response response1 = new Response() { Type = ResponseType.Progress };
                    response1.Payload = "received";
                    progressCallback(response1);
                }
                Response res = Response.FromJson(
                    WidgetHostRpcClientHelper.SendContractToHost(
                        AddinConstant.ContractForHostControl,
                        "Quit",
                        null));
                // A null parse result and any nonzero ErrorCode both count as failure; the kill
                // matches on both the host name and the executable path.
                if (res == null || res.ErrorCode != 0)
                {
                    // send command failed, kill it.
                    string appPath = PathUtil.GetWidgetHostExePath();
                    ProcessUtil.KillProcessByName(PathUtil.GetHostName(), appPath);
                }
                LogUtil.Logger.Info($"Send quit command to host. response: {res?.ToJson()}");
                LogUtil.Logger.Info("[Handle] Disable Command Handle success.");
                response.ErrorCode = (int)CommandResult.Success;
                response.ErrorDesc = "Succeed";
            }
            catch (Exception e)
            {
                PayloadTypes.ExceptionResponse exceptionResponse = new PayloadTypes.ExceptionResponse() { Message = e.Message };
                response.Payload = exceptionResponse.ToJson();
                response.ErrorCode = (int)CommandResult.Failed;
                response.ErrorDesc = "Failed";
                LogUtil.Logger.Error($"[Handle] Disable Command failed error: {e.Message}");
            }

            return response;
        }

    }
}
