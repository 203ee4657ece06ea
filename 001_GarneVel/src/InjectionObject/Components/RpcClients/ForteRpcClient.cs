/*
 * Lazily created singleton, visible to COM, that carries a set of support and visibility flags for
 * its feature areas and raises Callback through DispatchEvent. Instances come from GetInstance, or
 * from GetInstanceAsync for WinRT callers; both read the same Lazy value. The support and
 * visibility flags have private setters, and ErrorCode starts at Unknown. GetHSASupported reports
 * IsForteHSASupport. Each other query and setter returns a fixed result: false, or an empty
 * string.
 */
using System;
using System.Threading.Tasks;
using GarneVel.InjectionObject.Components.Shared;
using System.Runtime.InteropServices;
using Windows.Foundation;

namespace GarneVel.InjectionObject.Components.RpcClients
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class ForteRpcClient : EventListener
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode runs this factory once, on the first Value
        /// read, and every later read gets that same object.
        /// </summary>
        private static Lazy<ForteRpcClient> _instance = new Lazy<ForteRpcClient>(() => new ForteRpcClient());
        private bool _isSynaptics;
        private bool _dynamicAdapt = false;

        private ForteRpcClient()
        {
            // Every Callback raise is handed to DispatchEvent.
            Callback += DispatchEvent;
        }

        public event EventHandler<string> Callback;
        public bool IsForteHSASupport { get; private set; }
        public bool IsForteBFSupport { get; private set; }
        public bool IsForteFFPSupport { get; private set; }
        public bool IsForteVRSupport { get; private set; }
        public bool IsForteKSSSupport { get; private set; }
        public bool IsForteVESupport { get; private set; }
        public bool IsForteBYPASSSupport { get; private set; }
        public bool IsFortePrivateSupport { get; private set; }
        public bool IsForteSharedSupport { get; private set; }
        public bool IsForteEnvrionmentSupport { get; private set; }
        public bool IsFortePrivateVisible { get; private set; }
        public bool IsForteSharedVisible { get; private set; }
        public bool IsForteEnvrionmentVisible { get; private set; }
        public bool IsClassicLayout { get; private set; }
        /// <summary>
        /// Public read-write value that starts at 100.
        /// </summary>
        public int Tick { get; set; } = 100;
        public ForteErrorCode ErrorCode { get; private set; } = ForteErrorCode.Unknown;

        public static ForteRpcClient GetInstance()
        {
            return _instance.Value;
        }

        /// <summary>
        /// Wraps the already-completed task as a WinRT IAsyncOperation, so WinRT callers can await
        /// the same singleton that GetInstance returns.
        /// </summary>
        public static IAsyncOperation<ForteRpcClient> GetInstanceAsync()
        {
            return GetInstanceTask().AsAsyncOperation();
        }

        public void RegisterCallback()
        {
        }

        public void UnregisterCallback()
        {
        }

        /// <summary>
        /// Reports the IsForteHSASupport property, which can only be set inside this class.
        /// </summary>
        public bool GetHSASupported()
        {
            return IsForteHSASupport;
        }

        public string GetUIVersion()
        {
            return string.Empty;
        }

        public bool GetForteVREnabled()
        {
            return false;
        }

        public bool GetForteFFPEnabled()
        {
            return false;
        }

        public bool GetForteBFEnabled()
        {
            return false;
        }

        public bool GetForteKSSEnabled()
        {
            return false;
        }

        public bool GetForteVEEnabled()
        {
            return false;
        }

        public bool GetForteBYPASSEnabled()
        {
            return false;
        }

        public bool SetForteKSSEnabled(bool enabled)
        {
            return false;
        }

        public bool SetForteVEEnabled(bool enabled)
        {
            return false;
        }

        public bool SetForteBYPASSEnabled(bool enabled)
        {
            return false;
        }

        public string GetCurrentMode()
        {
            return string.Empty;
        }

        public bool SetPrivateMode(bool enabled)
        {
            return false;
        }

        public bool SetSharedMode(bool enabled)
        {
            return false;
        }

        public bool SetEnvironmentalMode(bool enabled)
        {
            return false;
        }

        public bool SetForteOptimizationModeAsync(string key)
        {
            return false;
        }

        private static Task<ForteRpcClient> GetInstanceTask()
        {
            // Task.FromResult yields a task that has already completed; the instance is created
            // synchronously on the first call if no earlier call has created it.
            return Task.FromResult(_instance.Value);
        }
    }
}
