/*
 * Calls the Vantage.UpdateUI contract over RPC to start a web UI update, get the newest UI folder,
 * and ask whether a refresh is needed. The lazily created singleton holds at most one notify
 * handler. TriggerUpdate runs in the background and, if the service says a refresh is needed,
 * waits 30 seconds and then invokes that handler.
 */
using System;
using System.Threading.Tasks;
using GarneVel;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;

namespace WidgetShared.Utilities
{
    public class WebUIUpdateHelper
    {
        private static readonly Lazy<WebUIUpdateHelper> Instance = new Lazy<WebUIUpdateHelper>(() => new WebUIUpdateHelper());

        private WebUIUpdateHelper()
        {
        }

        private NotifyUpdateHanlder _notifyUpdateHanlder;
        /// <summary>
        /// Removes every attached delegate before adding the new one, so the handler is replaced
        /// rather than chained. Registering the same handler twice still leaves one copy, and
        /// passing null clears it.
        /// </summary>
        public void RegisterNotifyUpdateHanlder(NotifyUpdateHanlder handler)
        {
            Delegate[] delegates = _notifyUpdateHanlder?.GetInvocationList();

            for (int i = 0; i < delegates?.Length; i++)
            {
                var target = delegates[i] as NotifyUpdateHanlder;
                _notifyUpdateHanlder -= target;
            }

            _notifyUpdateHanlder += handler;
        }

        public static WebUIUpdateHelper GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Returns at once. The update request's response is ignored, and NeedRefresh makes a
        /// second RPC call on the same background task.
        /// </summary>
        public void TriggerUpdate()
        {
            _ = Task.Run(() =>
            {
                try
                {
                    var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                    var request = new Request()
                    {
                        Contract = "Vantage.UpdateUI",
                        Command = "TriggerUpdate",
                        ClientId = "baiyingwidget",
                        Payload = string.Empty,
                    }.ToJson();
                    rpcClient.MakeRequest(request);
                    LogUtil.Logger.Info("Trigger update once");

                    // The 30-second sleep blocks a thread-pool thread, and the handler then runs
                    // on that thread, not on the caller's.
                    if (NeedRefresh())
                    {
                        // To wait UI host turn to the newest files
                        System.Threading.Thread.Sleep(30000);
                        // Notify the subscriber to release the resource
                        _notifyUpdateHanlder?.Invoke();
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Exception while TriggerUpdate. ErrMsg: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Returns the response payload as is, including null, or an empty string when the call
        /// throws.
        /// </summary>
        public string GetLatestFolder()
        {
            string latestFolder = string.Empty;
            try
            {
                var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                var request = new Request()
                {
                    Contract = "Vantage.UpdateUI",
                    Command = "GetLatestFolder",
                    ClientId = "baiyingwidget",
                    Payload = string.Empty,
                }.ToJson();
                latestFolder = Response.FromJson(rpcClient.MakeRequest(request)).Payload;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while GetLatestFolder. ErrMsg: " + ex.Message);
            }

            return latestFolder;
        }

        public bool NeedRefresh()
        {
            try
            {
                var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                var request = new Request()
                {
                    Contract = "Vantage.UpdateUI",
                    Command = "NeedRefresh",
                    ClientId = "baiyingwidget",
                    Payload = string.Empty,
                }.ToJson();
                var response = Response.FromJson(rpcClient.MakeRequest(request));
                LogUtil.Logger.Info("Trigger NeedRefresh, " + response.Payload);
                // An empty payload means no refresh. Otherwise the payload must be JSON with a
                // boolean "result" field; for example, {"result":true} returns true. Parsing
                // failures are logged and give false.
                if (string.IsNullOrEmpty(response.Payload))
                {
                    return false;
                }

                return NeedRefreshResponse.FromJson(response.Payload).NeedRefresh;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while check NeedRefresh. ErrMsg: " + ex.Message);
            }

            return false;
        }

        public delegate void NotifyUpdateHanlder();

        /// <summary>
        /// Private shape of the NeedRefresh reply. The JsonProperty attribute maps the "result" key
        /// onto NeedRefresh.
        /// </summary>
        private class NeedRefreshResponse : SerializeUtil.Serialization<NeedRefreshResponse>
        {
            [Newtonsoft.Json.JsonProperty("result")]
            public bool NeedRefresh { get; set; }
        }
    }
}
