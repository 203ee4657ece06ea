/*
 * Sends one contract, command and payload request to the widget host's per-user RPC endpoint and
 * returns the raw response string, or null when sending throws. The client is created outside the
 * try, so an exception there reaches the caller.
 */
using GarneVel;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using System;

namespace WidgetShared
{
	public class WidgetHostRpcClientHelper
	{
		public static string SendContractToHost(string contract, string command, string payload)
		{
			var rpcClient = new RpcClient(AddinConstant.EvritraWidgetHostRpcEndPoint);
            LogUtil.Logger.Info("SendContractToHost, endpoint: " + AddinConstant.EvritraWidgetHostRpcEndPoint);

            var request = new Request()
            {
                Contract = contract,
                Command = command,
                Payload = payload,
            };
			try
			{
                var response = rpcClient.MakeRequest(request.ToJson());
                // The full payload and response are written to the log at Info level.
                LogUtil.Logger.Info($"SendContractToHost {contract}-{command}-{payload}, response: {response}");
				return response;
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Warn($"SendContractToHost {contract}-{command}-{payload}, exception: {ex.Message}");
				return null;
			}
		}
	}    
}
