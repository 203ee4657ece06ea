/*
 * Wraps the 64-bit native super-resolution plugin as a lazily created singleton. The constructor
 * first checks the plugin DLL's signature through AddinCVMgr; only when it passes does Initialize
 * register the data and log callbacks, route log messages to SmartDispalyResponder and start the
 * plugin, otherwise every query returns 0 and SetSRState does nothing. Native callbacks are
 * forwarded to the static EventChanged and EventLogChanged events, and Uninstall removes the
 * feature's registry settings.
 */
using SmartDisplayAddin.ContractHandlers.AddinMgr;
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace SmartDisplayAddin.ContractHandlers
{

    public class SmartSuperResolutionAgent
    {
        #region Class variables
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DeleCallback(IntPtr data, int len);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DeleLogCallback(string log);
        /// <summary>
        /// Event method declaration
        /// </summary>
        public static event DeleCallback EventChanged = null;
        public static event DeleLogCallback EventLogChanged = null;

        /// <summary>
        /// Relative to the assembly directory: the imports search AssemblyDirectory, and the
        /// constructor joins the same name to that directory for the signature check.
        /// </summary>
        private const string NativeDllName64 = "x64\\SESuperResolutionPlugin64.dll";

        /// <summary>
        /// Set once by the constructor; false blocks every native call, so an unsigned plugin is
        /// never initialized or queried.
        /// </summary>
        public bool _bIsSigned = false;
        #endregion
        #region Import functions
        [DllImport(NativeDllName64, EntryPoint = "InitPlugin")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern void InitPlugin64();

        [DllImport(NativeDllName64, EntryPoint = "GetSRState")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int GetSRState64();

        [DllImport(NativeDllName64, EntryPoint = "SetSRState")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern void SetSRState64(int mode);

        [DllImport(NativeDllName64, EntryPoint = "GetAbility")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int GetAbility64();

        [DllImport(NativeDllName64, EntryPoint = "RegisterCallback")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern void RegisterCallbacks64(DeleCallback callback);

        [DllImport(NativeDllName64, EntryPoint = "SWRegisterLogCallback")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int SWRegisterLogCallback64(DeleLogCallback callback);
        #endregion

        #region delegates
        public delegate void Del_InitPlugin();
        /// <summary>
        /// GetAbility goes through these delegate fields while GetSRState and SetSRState call the
        /// imports directly; both reach the same native entry points.
        /// </summary>
        private static readonly Del_InitPlugin DInitPlugin = new Del_InitPlugin(InitPlugin64);

        public delegate void Del_SWRegisterCallback(DeleCallback callback);
        private static readonly Del_SWRegisterCallback DSWRegisterCallback = new Del_SWRegisterCallback(RegisterCallbacks64);

        public delegate int Del_GetAbility();
        private static readonly Del_GetAbility DGetAbility = new Del_GetAbility(GetAbility64);

        public delegate int Del_GetAutoBrigntnessStatus();
        public delegate int Del_GetSRState();
        private static readonly Del_GetSRState DGetSRState = new Del_GetSRState(GetSRState64);

        public delegate void Del_SetAutoBrigntnessStatus(int status);
        public delegate void Del_SetSRState(int status);
        public delegate int DelSWRegisterLogCallback(DeleLogCallback callback);
        private static readonly DelSWRegisterLogCallback SWRegisterLogCallback = new DelSWRegisterLogCallback(SWRegisterLogCallback64);
        #endregion

        private static readonly Lazy<SmartSuperResolutionAgent> _instance = new Lazy<SmartSuperResolutionAgent>(
            () => new SmartSuperResolutionAgent());
        /// <summary>
        /// Runs once through Lazy; an unsigned DLL leaves _bIsSigned false and skips Initialize,
        /// and nothing re-checks later, so the agent stays inert for the life of the process.
        /// </summary>
        private SmartSuperResolutionAgent()
        {
            string dllFullPath = AddinCVMgr.Instance.getFullPath(NativeDllName64);
            _bIsSigned = AddinCVMgr.Instance.IfSignedwithEvritraCertificateValidation(dllFullPath);
            if (!_bIsSigned)
            {
                return;
            }
            else
                this.Initialize();
        }

        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safety mode builds the instance once even under
        /// concurrent first calls.
        /// </summary>
        public static SmartSuperResolutionAgent GetInstance()
        {
            return _instance.Value;
        }

        public int GetAbility()
        {
            if (!_bIsSigned)
                return 0;
            return DGetAbility.Invoke();
        }

        public void SetSRState(int mode)
        {
            if (!_bIsSigned)
                return;
            SetSRState64(mode);
        }




        public int GetSRState()
        {
            if (!_bIsSigned)
                return 0;
            return GetSRState64();
        }

        #region Native callback
        /// <summary>
        /// Native callbacks land here and are forwarded to the static events; the null check skips
        /// the call when nothing is subscribed, since invoking a null event throws.
        /// </summary>
        private static void DeleCallback_IMP(IntPtr data, int len)
        {
            if (EventChanged != null)
            {
                EventChanged(data, len);
            }
        }

        private static void DeleLogCallback_IMP(string wlog)
        {
            if (EventLogChanged != null)
            {
                EventLogChanged(wlog);
            }
        }
        #endregion
        /// <summary>
        /// InitPlugin runs last, after both callbacks are registered and the log event has
        /// SmartDispalyResponder's handler, so messages the plugin sends from then on already have
        /// a target.
        /// </summary>
        private void Initialize()
        {
            deleCallbackHand = DeleCallback_IMP;
            GC.KeepAlive(deleCallbackHand);
            DSWRegisterCallback(deleCallbackHand);
            deleLogCallbackHand = DeleLogCallback_IMP;
            GC.KeepAlive(deleLogCallbackHand);
            SWRegisterLogCallback(deleLogCallbackHand);
            SmartDispalyResponder.InitSREvent();
            DInitPlugin();
        }

        // keep delegate objects
        static DeleCallback deleCallbackHand;
        /// <summary>
        /// Static fields keep the marshalled callback delegates reachable while native code holds
        /// their function pointers; GC.KeepAlive above only protects them up to that call, so
        /// without these fields the GC could collect delegates the plugin still calls.
        /// </summary>
        static DeleLogCallback deleLogCallbackHand;

        /// <summary>
        /// Deletes the SR settings key under HKLM without checking _bIsSigned; DeleteSubKey throws
        /// when the key is missing, has subkeys or can't be removed, and each such case is only
        /// logged.
        /// </summary>
        public void Uninstall()
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Info("[SR][SmartSuperResolutionAgent.Uninstall] begin");
            try
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKey("SOFTWARE\\Evritra\\SmartEngine\\ModuleSettings\\SR");
            }
            catch (Exception except)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("[SR][SmartSuperResolutionAgent.Uninstall] Delete SR Reg: " + except.Message);
            }
            Evritra.VantageService.Utilities.LogUtil.Logger.Info("[SR][SmartSuperResolutionAgent.Uninstall] end");

        }
    }

}
