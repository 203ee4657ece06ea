/*
 * A lazily created singleton over the native adaptive display plugin. At type initialisation,
 * static readonly delegates pick between the x64 and x86 imports of each entry point according to
 * Environment.Is64BitProcess. The constructor checks the signature of the DLL that matches the
 * process bitness, and only when that check passes does Initialize call InitPlugin and register
 * DeleCallback_IMP, which forwards native notifications to EventChanged subscribers. The ability
 * getters return 0 when the DLL is unsigned or the process architecture is not X64, and otherwise
 * return the native result.
 */
using System;
using System.Runtime.InteropServices;

using Evritra.VantageService.Utilities.LogUtil;

using SmartDisplayAddin.ContractHandlers.AddinMgr;

namespace SmartDisplayAddin.ContractHandlers
{
    public class SmartAutoBrightnessAgent
    {
        #region DLL Import
        /// <summary>
        /// Cdecl delegate shape for native notifications: a raw pointer and a length, passed on
        /// unchanged.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DeleCallback(IntPtr data, int len);

        //dll function declare
        const string NativeDllName86 = "x86\\SEAdaptiveDisplay.dll";
        /// <summary>
        /// The same library name under the architecture-specific folder.
        /// </summary>
        const string NativeDllName64 = "x64\\SEAdaptiveDisplay.dll";


        public delegate void Del_SWRegisterCallback(DeleCallback callback);
        /// <summary>
        /// Binding a delegate to an extern method does not load the DLL. The chosen library loads
        /// on the first invocation, so a 64-bit process never touches the x86 file.
        /// </summary>
        static readonly Del_SWRegisterCallback DSWRegisterCallback = Environment.Is64BitProcess ?
            RegisterCallbacks64
            : RegisterCallback86;
        [DllImport(NativeDllName64, EntryPoint = "RegisterCallback")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern void RegisterCallbacks64(DeleCallback callback);
        [DllImport(NativeDllName86, EntryPoint = "RegisterCallback")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern void RegisterCallback86(DeleCallback callback);

        /// <summary>
        /// Keeps the registered delegate reachable for the life of the type. Native code holds only
        /// a function pointer, which does not keep the delegate from being collected.
        /// </summary>
        static DeleCallback deleCallbackHand = null;

        /// <summary>
        /// Subscribers receive the raw native pointer and length exactly as the plugin sent them.
        /// </summary>
        public static event DeleCallback EventChanged = null;

        public delegate void Del_SetAutoBrigntnessStatus(int status);
        public delegate int Del_GetAutoBrigntnessStatus();

        public delegate void Del_InitPlugin();
        [DllImport(NativeDllName64, EntryPoint = "InitPlugin")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern void InitPlugin64();
        [DllImport(NativeDllName86, EntryPoint = "InitPlugin")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern void InitPlugin86();

        /// <summary>
        /// Picked once per process, using the same bitness rule as the other delegates.
        /// </summary>
        static readonly Del_InitPlugin DInitPlugin = Environment.Is64BitProcess ?
            InitPlugin64
            : InitPlugin86;

        public delegate int Del_GetAbility();
        static readonly Del_GetAbility DGetAbility = Environment.Is64BitProcess ?
            GetAbility64
            : GetAbility86;
        [DllImport(NativeDllName64, EntryPoint = "GetAbility")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int GetAbility64();
        [DllImport(NativeDllName86, EntryPoint = "GetAbility")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int GetAbility86();

        public delegate int Del_GetAutoBrightnessAbility();
        static readonly Del_GetAutoBrightnessAbility DGetAutoBrightnessAbility = Environment.Is64BitProcess ?
            GetAutoBrightnessAbility64
            : GetAutoBrightnessAbility86;
        [DllImport(NativeDllName64, EntryPoint = "GetAutoBrightnessAbility")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int GetAutoBrightnessAbility64();
        [DllImport(NativeDllName86, EntryPoint = "GetAutoBrightnessAbility")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int GetAutoBrightnessAbility86();

        public delegate int Del_GetColorTempAbility();
        static readonly Del_GetColorTempAbility DGetColorTempAbility = Environment.Is64BitProcess ?
            GetColorTempAbility64
            : GetColorTempAbility86;
        [DllImport(NativeDllName64, EntryPoint = "GetColorTempAbility")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int GetColorTempAbility64();
        [DllImport(NativeDllName86, EntryPoint = "GetColorTempAbility")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int GetColorTempAbility86();

        #endregion


        /// <summary>
        /// True only when the signature check passes; otherwise Initialize never runs and every
        /// ability getter returns 0.
        /// </summary>
        public bool _bIsSigned = false;


        private SmartAutoBrightnessAgent()
        {
            // The signature of the DLL matching the process bitness is checked.
            string strSmartAutoBrightnessDllfile = AddinCVMgr.Instance.getFullPath(Environment.Is64BitProcess ? NativeDllName64 : NativeDllName86);

            _bIsSigned = AddinCVMgr.Instance.IfSignedwithEvritraCertificateValidation(strSmartAutoBrightnessDllfile);
            if (!_bIsSigned)
            {       
                return;
            }

            // No native entry point is called when the check fails.
            Initialize();
        }

        /// <summary>
        /// Lazy&lt;T&gt; uses its default thread-safe mode, so the constructor runs once. If the
        /// constructor throws, that exception is cached and rethrown on every GetInstance call.
        /// </summary>
        private static readonly Lazy<SmartAutoBrightnessAgent>
            _instance = new Lazy<SmartAutoBrightnessAgent>(() => new SmartAutoBrightnessAgent());
        public static SmartAutoBrightnessAgent GetInstance()
        {
            return _instance.Value;
        }

        public int GetAbility()
        {
            if (!_bIsSigned)
                return 0;

            // ProcessArchitecture.ToString() gives "X64" only for a 64-bit x64 process; a 32-bit
            // process gets "X86" and this method returns 0, so the x86 import is never called from
            // here.
            if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString() != "X64")
                return 0;
            else
                return DGetAbility.Invoke();
        }

        public int GetAutoBrightnessAbility()
        {
            if (!_bIsSigned)
                return 0;

            // Same two gates as GetAbility: an unsigned DLL or a non-X64 process gives 0.
            if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString() != "X64")
                return 0;
            else
                return DGetAutoBrightnessAbility.Invoke();
        }

        public int GetColorTempAbility()
        {
            if (!_bIsSigned)
                return 0;

            // Same two gates again; the native call runs only for a signed DLL in an X64 process.
            if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString() != "X64")
                return 0;
            else
                return DGetColorTempAbility.Invoke();
        }

        /// <summary>
        /// Static entry point for native notifications; when no handler is subscribed, the
        /// notification is dropped.
        /// </summary>
        private static void DeleCallback_IMP(IntPtr data, int len)
        {
            if (EventChanged != null)
            {
                EventChanged(data, len);
            }
        }

        private void Initialize()
        {
            // The plugin is initialised before the callback is registered.
            DInitPlugin();

            //to make an instance reference
            deleCallbackHand = new DeleCallback(DeleCallback_IMP);
            // KeepAlive protects the delegate only up to this point; after that, the static field
            // keeps it reachable.
            GC.KeepAlive(deleCallbackHand);
            DSWRegisterCallback(deleCallbackHand);
        }
    }
}
