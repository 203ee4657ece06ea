using System;
using System.Windows.Forms;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.RpcCommon;
using WidgetShared;

namespace ObnoRo.Utilities
{
    /// <summary>
    /// Serves the per-user widget host endpoint: custom events (contract ObnoRo) go to the web UI, and
    /// EvritraWidgetHostController Quit closes the widget's windows, which ends the host.
    /// </summary>
    public class WidgetHostRpcHelper
    {
        private readonly RpcServer _server = new RpcServer(AddinConstant.EvritraWidgetHostRpcEndPoint);

        public static WidgetHostRpcHelper Instance { get; } = new WidgetHostRpcHelper();

        public void StartRpcServer()
        {
            bool started = _server.Start(HandleRequest);
            LogUtil.Logger.Info($"Widget host RPC server on {AddinConstant.EvritraWidgetHostRpcEndPoint}: {started}");
        }

        private static bool HandleRequest(string requestJson, out string responseJson, uint callerPid)
        {
            var response = new Response { Type = ResponseType.Final, ErrorDesc = "Succeed" };
            try
            {
                var request = Request.FromJson(requestJson);
                LogUtil.Logger.Info($"Widget host request {request.Contract}-{request.Command} from {callerPid}: {request.Payload}");
                if (request.Contract == AddinConstant.ContractForHostControl && request.Command == "Quit")
                {
                    // A Quit that comes while the window is still being made waits for its handle, so it is not lost.
                    for (var i = 0; i < 100 && WidgetApp.MainWnd?.IsHandleCreated != true; i++)
                    {
                        System.Threading.Thread.Sleep(100);
                    }

                    WidgetApp.MainWnd?.BeginInvoke(new Action(Application.Exit));
                }
                else if (request.Contract == AddinConstant.ContractForCustomerEvent)
                {
                    WidgetApp.WebView2?.PostEvent(request.Command, request.Payload);
                }
                else
                {
                    response.ErrorCode = 404;
                    response.ErrorDesc = $"{request.Contract}-{request.Command} is not supported";
                }
            }
            catch (Exception ex)
            {
                response.ErrorCode = 400;
                response.ErrorDesc = ex.Message;
            }

            responseJson = response.ToJson();
            return true;
        }
    }
}
