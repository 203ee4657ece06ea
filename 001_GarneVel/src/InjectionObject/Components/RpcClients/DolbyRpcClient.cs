/*
 * Lock-guarded, COM-visible singleton over DolbyClient.RpcClient. The constructor initializes the
 * client on a background task with a delegate that receives (type, value) pairs. A zero result
 * marks the client supported, reads the SKU into the dynamic flag and starts WaitForCallBack on a
 * thread-pool work item. The profile and enable methods check _bSupported first and fall back to
 * -1 or false. Callbacks are turned into "type,value" strings and raised through Callback, which
 * the constructor wires to DispatchEvent.
 */
using System;
using DolbyClient;
using GarneVel.InjectionObject.Components.Shared;
using Evritra.VantageService.Utilities;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GarneVel.InjectionObject.Components.RpcClients
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class DolbyRpcClient : EventListener
    {
        private static readonly object SynObject = new object();
        private static DolbyRpcClient _instance = null;
        private DolbyClient.RpcClient _rpcClient;
        /// <summary>
        /// Kept in a field so that this instance holds a reference to the delegate for as long as
        /// the client may invoke it.
        /// </summary>
        private DolbyClient.RpcClient.DolbyIntermediateResponseHandler _callbackDelegate;
        private bool _bSupported = false;
        private bool _isDynamicSupported;
        private int _errorCode = 0;

        private DolbyRpcClient()
        {
            // True by default; it is replaced by GetSKU only after a zero Initialize result, so a
            // failed start still reports true.
            _isDynamicSupported = true;
            Callback += DispatchEvent;
            Task.Run(() =>
            {
                try
                {
                    _rpcClient = new DolbyClient.RpcClient();
                    _callbackDelegate = new DolbyClient.RpcClient.DolbyIntermediateResponseHandler(TheCallback);
                    _errorCode = _rpcClient.Initialize(_callbackDelegate);
                    if (_errorCode == 0)
                    {
                        _bSupported = true;
                        _isDynamicSupported = _rpcClient.GetSKU();
                        // WaitForCallBack is started only after a successful Initialize, and on
                        // its own work item rather than on the init task.
                        Windows.System.Threading.ThreadPool.RunAsync(handler => { _rpcClient.WaitForCallBack(); });
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("DolbyRpcClient constructure error " + ex.Message);
                }
            });
        }

        public event EventHandler<string> Callback;

        public static DolbyRpcClient Instance
        {
            get
            {
                lock (SynObject)
                {
                    return _instance ??= new DolbyRpcClient();
                }
            }
        }

        public void RegisterCallback(DolbyEffectChangeEvent callback)
        {
        }

        public bool GetDolbyHSASupported()
        {
            return _bSupported;
        }

        public bool GetDynamicSupported()
        {
            return _isDynamicSupported;
        }

        public int GetDolbyProfile()
        {
            if (_bSupported)
            {
                return _rpcClient.GetActiveProfile();
            }
            else
            {
                return -1;
            }
        }

        public bool SetDolbyProfile(int mode)
        {
            // Short-circuit: when unsupported, SetActiveProfile is never called and false is
            // returned; the same pattern holds for the state getter and setter below.
            return _bSupported && _rpcClient.SetActiveProfile(mode);
        }

        public bool GetDolbyState()
        {
            return _bSupported && _rpcClient.GetDolbyEnabled();
        }

        public bool SetDolbyState(bool enabled)
        {
            return _bSupported && _rpcClient.SetDolbyEnabled(enabled);
        }

        private void TheCallback(long type, long value)
        {
            // Both numbers are joined with a comma, for example type 3 and value 1 give "3,1".
            Callback?.Invoke("Callback", $"{type},{value}");
        }
    }
}
