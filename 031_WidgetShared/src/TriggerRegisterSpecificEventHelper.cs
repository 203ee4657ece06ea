/*
 * Asks a service over RPC to register or unregister a specific event for the widget, passing a
 * fixed key from AddinConstant. Both methods return at once and do the work on a thread-pool task,
 * so callers get no result. The outcome, or any exception, is only written to the log.
 */
using GarneVel;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Threading.Tasks;
using WidgetShared.Model;

namespace WidgetShared
{
    public class TriggerRegisterSpecificEventHelper
    {
        public static void TriggerRegister()
        {
            // The task is discarded, so any exception must be caught inside the lambda or it would
            // go unobserved.
            _ = Task.Run(() =>
            {
                var model = new TriggerRegisterSpecificEventParameter
                {
                    Key = AddinConstant.TriggerRegisterSpecificEventkey,
                };

                try
                {
                    // A new client is built on every call against a fixed endpoint. The request
                    // names the BaiyingWidget contract and carries the key serialized as JSON.
                    var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                    var request = new Request()
                    {
                        Contract = "BaiyingWidget",
                        Command = "TriggerRegisterSpecificEvent",
                        ClientId = "baiyingwidget",
                        Payload = model.ToJson(),
                    }.ToJson();
                    // The response's error code and description are used only for logging, and a
                    // failed request is not retried.
                    var result = Response.FromJson(rpcClient.MakeRequest(request));
                    LogUtil.Logger.Info(string.Format("Trigger Register result, errorcode: {0}, msg: {1}", result.ErrorCode, result.ErrorDesc));
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Exception while TriggerRegister. ErrMsg: " + ex.Message);
                }
            });
        }

        public static void TriggerUnregister()
        {
            _ = Task.Run(() =>
            {
                var model = new TriggerRegisterSpecificEventParameter
                {
                    Key = AddinConstant.TriggerRegisterSpecificEventkey,
                };

                try
                {
                    var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                    // This request matches the one in TriggerRegister except for the command name,
                    // so the service receives the same key for both operations.
                    var request = new Request()
                    {
                        Contract = "BaiyingWidget",
                        Command = "TriggerUnRegisterSpecificEvent",
                        ClientId = "baiyingwidget",
                        Payload = model.ToJson(),
                    }.ToJson();
                    var result = Response.FromJson(rpcClient.MakeRequest(request));
                    LogUtil.Logger.Info(string.Format("Trigger UnRegister result, errorcode: {0}, msg: {1}", result.ErrorCode, result.ErrorDesc));
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Exception while TriggerUnRegister. ErrMsg: " + ex.Message);
                }
            });
        }
    }
}
