/*
 * Launches the widget host process with a command line built from the request payload and the
 * current mode. A payload that fails to parse is only logged, and the launch goes ahead with the
 * default empty parameter. The outcome depends on whether ProcessUtil.StartProcess reports
 * success; exceptions become a Failed response holding the message as JSON.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using Evritra.VantageService.Utilities.Addin;
using WidgetShared;
using WidgetShared.Model;
using WidgetShared.Utilities;
using AlraNix.Util;
using AlraNix.Model;


namespace AlraNix.ContractHandlers
{
    public class EnableCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Info("[Handle] Enable Command Handle begin.");
            Response response = new Response { Payload = string.Empty, Type = ResponseType.Success };
            // This default stays in use when the payload is empty or unparsable; its empty Param
            // selects the default entry below.
            AlraNix.Model.StartupParameter param = new StartupParameter() { Param = string.Empty };
            try
            {
                if (!string.IsNullOrEmpty(payload))
                {
                    param = SerializeUtil.Serialization<AlraNix.Model.StartupParameter>.FromJson(payload);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"parser payload error: {e.Message}, payload: {payload} ");
            }
            try
            {
                string processWorkDir = PathUtil.GetWidgetHostDir();
                string appPath = PathUtil.GetWidgetHostExePath();
                string commandStr = "--StartByContractEnable";
                // The command line starts with --StartByContractEnable, then a non-empty Param is
                // appended verbatim, otherwise the default entry is used. For example, an empty
                // Param while AmoAgent reports IsAmo yields "--StartByContractEnable --entry
                // smbcontainerwidget --AMO".
                if (string.IsNullOrEmpty(param.Param))
                {
                    commandStr += @" --entry smbcontainerwidget";
                }
                else
                {
                    commandStr += $" {param.Param}";
                }

                if (AmoAgent.GetInstance().IsAmo)
                {
                    commandStr += @" --AMO";
                }

                // A false return exits early with Failed and an empty payload, without passing
                // through the catch block.
                if (!ProcessUtil.StartProcess(processWorkDir, appPath, commandStr))
                {
                    LogUtil.Logger.Error($"[Handle] StartProcess failed.");
                    response.ErrorCode = (int)CommandResult.Failed;
                    response.ErrorDesc = "Failed,Start process failed.";
                    return response;
                }
                LogUtil.Logger.Info("[Handle] Enable Command Handle success.");
                response.ErrorCode = (int)CommandResult.Success;
                response.ErrorDesc = "Succeed";
            }
            catch (Exception e)
            {
                PayloadTypes.ExceptionResponse exceptionResponse = new PayloadTypes.ExceptionResponse() { Message = e.Message };
                response.Payload = exceptionResponse.ToJson();
                response.ErrorCode = (int)CommandResult.Failed;
                response.ErrorDesc = "Failed";
                LogUtil.Logger.Error($"[Handle] Enable Command Handle failed error: {e.Message}");
            }
            return response;
        }

    }
}
