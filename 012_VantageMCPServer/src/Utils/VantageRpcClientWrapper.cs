/*
 * Creates a new VantageRpcClient for each request, starts it and returns it, so callers can wait
 * on or cancel that one request.
 */
using GarneVel.RpcCommon;
using System;

namespace VantageMCPServer.Utils
{
    public class VantageRpcClientWrapper
    {
        public VantageRpcClient MakeRequestAsync(string request, Action<string> successCallback, Action<string> errorCallback, Func<string, RpcCallbackResult> progressCallback)
        {
            VantageRpcClient client = new VantageRpcClient();
            client.MakeRequestAsync(request, successCallback, errorCallback, progressCallback);
            return client;
        }
    }
}
