/*
 * Wraps one CDolbyFusion RPC object behind a lazily created, lock-guarded singleton that COM can
 * see. The private constructor creates that object and opens its endpoint on a background task,
 * and only a zero result from OpenRPCEndpoint sets the support flag. Every method that calls the
 * endpoint, except ConnectEndpoint, first checks both the object and that flag. Property reads and
 * writes pass JSON strings straight through, and return a fixed failure JSON when the endpoint is
 * unusable or throws. Change notices arrive through OnPropertyChanged, which raises Callback, and
 * the constructor routes Callback into DispatchEvent.
 */
using System;
using Dolby.Fusion;
using ElbeVo.Interfaces;
using GarneVel.InjectionObject.Components.Shared;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil.SerializeUtil;

namespace GarneVel.InjectionObject.Components.RpcClients
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class DolbyFusionRpcClient : EventListener, IFusionEvent
    {
        /// <summary>
        /// One shared lock for Instance, so that two threads asking at once cannot build two
        /// clients.
        /// </summary>
        private static readonly object SynObject = new object();
        private static DolbyFusionRpcClient _instance = null;
        private CDolbyFusion _rpcClient;
        private bool _isSupported = false;

        private DolbyFusionRpcClient()
        {
            // Every Callback raise is re-sent through DispatchEvent under the event name
            // "Callback", with the JSON payload passed unchanged.
            Callback += (o, e) => { DispatchEvent("Callback", e); };

            // Instance returns before this task finishes, so GetDolbyFusionSupported reports false
            // until the endpoint has opened with a zero result.
            Task.Run(() =>
            {
                try
                {
                    _rpcClient = new CDolbyFusion();
                    long ret = _rpcClient.OpenRPCEndpoint();
                    // Only zero counts as success; any other code leaves _isSupported false and is
                    // only logged.
                    if (ret == 0)
                    {
                        _isSupported = true;
                    }

                    LogUtil.Logger.Info($"DolbyFusionRpcClient constructure ret {ret}");
                }
                catch (Exception ex)
                {
                    // If creation or opening throws, the flag stays false, and _rpcClient stays
                    // null when the constructor itself threw.
                    LogUtil.Logger.Error("DolbyFusionRpcClient constructure error " + ex.Message);
                }
            });
        }

        public event EventHandler<string> Callback;

        public static DolbyFusionRpcClient Instance
        {
            get
            {
                lock (SynObject)
                {
                    return _instance ??= new DolbyFusionRpcClient();
                }
            }
        }
        
        /// <summary>
        /// Returns -1 when the RPC object was never created; otherwise returns the raw open code,
        /// setting the flag on zero and leaving it unchanged on any other value.
        /// </summary>
        public long ConnectEndpoint()
        {
            long ret = -1;
            if (_rpcClient != null)
            {
                ret = _rpcClient.OpenRPCEndpoint();
                if (ret == 0)
                {
                    _isSupported = true;
                }
            }
            
            return ret;
        }
        
        /// <summary>
        /// Closes only when the object exists and an open has succeeded; _isSupported is left as it
        /// was.
        /// </summary>
        public void DisconnectEndpoint()
        {
            if (_rpcClient != null && _isSupported)
            {
                _rpcClient.CloseRPCEndpoint();
            }
        }
        
        public void UnRegistryCallback()
        {
            LogUtil.Logger.Info("DolbyFusionRpcClient UnRegistryCallback");
            try
            {
                if (_rpcClient != null && _isSupported)
                {
                    _rpcClient.UnregisterCallback();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("DolbyFusionRpcClient UnRegistryCallback error " + ex.Message);
            }
        }

        public void RegistryCallback()
        {
            try
            {
                if (_rpcClient != null && _isSupported)
                {
                    // Passes this instance as the IFusionEvent sink, so the service's
                    // notifications arrive in OnPropertyChanged.
                    _rpcClient.RegisterCallback(this);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("DolbyFusionRpcClient RegistryCallback error " + ex.Message);
            }
        }

        public bool GetDolbyFusionSupported()
        {
            return _isSupported;
        }

        public string GetVersion()
        {
            // These zeros are returned when the endpoint is unsupported or the call throws, for
            // example as major 0, minor 0, update 0, build 0.
            int major = 0;
            int minor = 0;
            int update = 0;
            int build = 0;
            try
            {
                if (_rpcClient != null && _isSupported)
                {
                    _rpcClient.GetVersionNumber(out major, out minor, out update, out build);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("DolbyFusionRpcClient GetVersionNumber error " + ex.Message);
            }

            return SerializeUtil.ToJson(new { major = major, minor = minor, update = update, build = build });
        }

        public string GetProperty(string name)
        {
            try
            {
                if (_rpcClient != null && _isSupported)
                {
                    // The service's JSON is returned as is; the fallback below is used only when
                    // this branch is skipped or throws.
                    return _rpcClient.GetProperty(name);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("DolbyFusionRpcClient GetProperty: " + name + " error " + ex.Message);
            }

            return "{\"success\":false,\"message\":\"GetProperty error\"}";
        }

        public string SetProperty(string inJson)
        {
            try
            {
                if (_rpcClient != null && _isSupported)
                {
                    return _rpcClient.SetProperty(inJson);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("DolbyFusionRpcClient SetProperty: " + inJson + " error " + ex.Message);
            }

            return "{\"success\":false,\"message\":\"SetProperty error\"}";
        }

        /// <summary>
        /// Raised with "Callback" as the sender and the service's JSON as the payload, which the
        /// constructor's handler hands to DispatchEvent.
        /// </summary>
        public void OnPropertyChanged(string json)
        {
            Callback?.Invoke("Callback", json);
        }
    }
}
