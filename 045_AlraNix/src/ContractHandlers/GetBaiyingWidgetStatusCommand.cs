/*
 * Reports whether the widget host process is running, as a JSON payload whose IsRunning is the
 * string "true" or "false". When the host is down but local settings say the widget is enabled, it
 * starts a relaunch on a background task and reports "true" at once. The answer therefore gives
 * the expected state rather than a confirmed one. Exceptions turn the preset Success into Failed,
 * with the message as JSON.
 */
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Threading.Tasks;
using WidgetShared.Model;
using WidgetShared.Utilities;
using WidgetShared;

namespace AlraNix.ContractHandlers
{
    public class GetBaiyingWidgetStatusCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Info("[Handle] GetBaiyingWidgetStatus Command Handle begin.");

            Response response = new Response();
            response.Payload = string.Empty;
            response.Type = ResponseType.Success;
            // Success is set up front, so every path that does not throw reports success,
            // including the relaunch path.
            response.ErrorCode = (int)CommandResult.Success;
            response.ErrorDesc = "Succeed";
            try
            {
                string appPath = PathUtil.GetWidgetHostExePath();
                int status = ProcessUtil.GetProcessStatusByName(PathUtil.GetHostName(), appPath);
                AlraNix.PayloadTypes.GetBaiyingWidgetHostStatusResponse statusResponse = new AlraNix.PayloadTypes.GetBaiyingWidgetHostStatusResponse();
                statusResponse.IsRunning = "true";
                // Any status other than Running counts as down.
                if (status != (int)ProcessStatus.Running)
                {
                    statusResponse.IsRunning = "false";
                    ILocalSettingsManager localSettingsManager = new LocalSettingsManager();
                    if (localSettingsManager.WidgetEnabled())
                    {
                        // The handler does not wait for the Task.Run launch, so it returns before
                        // the host starts, and a launch failure inside the task never reaches this
                        // handler's catch.
                        Task.Run(() => {
                            LogUtil.Logger.Info("begin to restart ObnoRo by status record");
                            ProcessUtil.LaunchWidget(@"--StartWhenCheckStatus", @"GetBaiyingWidgetStatus");
                        });
                        statusResponse.IsRunning = "true";
                    }
                }

                response.Payload = statusResponse.ToJson();
                LogUtil.Logger.Info("[Handle] GetBaiyingWidgetStatus Command Handle Success.");
            }
            catch (Exception e)
            {
                AlraNix.PayloadTypes.ExceptionResponse exceptionResponse = new AlraNix.PayloadTypes.ExceptionResponse() { Message = e.Message };
                response.Payload = exceptionResponse.ToJson();
                response.ErrorCode = (int)CommandResult.Failed;
                response.ErrorDesc = "Failed";
                LogUtil.Logger.Error($"[Handle] GetBaiyingWidgetStatus  Command failed error: {e.Message}");
            }

            return response;
        }
    }
}
