using System.Collections.Concurrent;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.RpcCommon;
using GarneVel.Utilities.COM;

namespace GarneVel.Utilities
{
    /// <summary>
    /// The web UI's "GarneVel.EventHub"/"Listen" requests: each keeps its own connection to the service, whose progress
    /// reports (the events) go to the request's JS progress callback until RemoveCallback ends it.
    /// </summary>
    public static class ListenEventHubHelper
    {
        private const string VantageServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";
        private static readonly ConcurrentDictionary<Tuple<object, object>, bool> Listening = new ConcurrentDictionary<Tuple<object, object>, bool>();

        public static bool IsListenEventHubRequest(string request)
        {
            try
            {
                var req = Request.FromJson(request);
                return req?.Contract == "GarneVel.EventHub" && req.Command == "Listen";
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <param name="callbacks">The JS progress callback (events) and success callback of the request.</param>
        public static void MakeListenRequest(string request, Tuple<object, object> callbacks)
        {
            Listening[callbacks] = true;
            Task.Run(() =>
            {
                var reply = new RpcClient(VantageServiceEndpoint).MakeRequest(request, progress =>
                {
                    if (!Listening.ContainsKey(callbacks) || COMHelper.InvokeJsCallBack(callbacks.Item1, progress) != 0)
                    {
                        return RpcCallbackResult.RpcListenCanceled;
                    }
                    return RpcCallbackResult.Success;
                });
                LogUtil.Logger.Info("EventHub listen ended: " + reply);
                Listening.TryRemove(callbacks, out _);
            });
        }

        public static void RemoveCallback(Tuple<object, object> callbacks)
        {
            Listening.TryRemove(callbacks, out _);
        }
    }
}
