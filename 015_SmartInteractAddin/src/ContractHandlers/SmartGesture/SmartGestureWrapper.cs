/*
 * Exposes the native GestureInner.dll to managed code. Each private extern binds one cdecl export,
 * and each public static method forwards to one of them, mostly handing the native integer result
 * straight back. The gesture calls cover touch and tof ability queries, starting and stopping
 * listening, and setting changes. The privacy protection calls cover ability queries, status
 * getters and setters, and teardown. Callbacks flow the other way: callers pass delegates of the
 * three public delegate types, which the native side receives as function pointers, and the class
 * itself holds no state between calls.
 */
using System.Runtime.InteropServices;

namespace SmartInteractAddin.ContractHandlers.SmartGesture
{
    public class SmartGestureWrapper
    {
        /// <summary>
        /// DefaultDllImportSearchPaths limits the lookup of GestureInner.dll to the directory that
        /// holds this assembly, so a copy elsewhere on the search path is not loaded.
        /// </summary>
        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int GI_RegistCallBack(metricsSendDelegate func);

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int GI_StartListen();

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int GI_CloseListen();

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int GI_SettingControl(int type, int val);

        /// <summary>
        /// Both ints are marshalled by reference, so the native side writes the pad and panel
        /// values back into the caller's variables.
        /// </summary>
        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int GI_GetTouchAbility(ref int pad, ref int panel);

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int GI_GetTofAbility(ref int tof);

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern void GI_UninitTof();


        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int PP_RegistPrivacyAlertCallBack(privacyAlertTriggerDelegate func);

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int PP_RegistCVShutterCallBack(cvShutterTriggerDelegate func);

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int PP_ActivateCVShutterCallback();

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int PP_DeactivateCVShutterCallback();

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int PP_InitializeAndGetPrivacyProtectionAbility(ref int tof);

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int PP_GetPrivacyProtectionAbility(ref int tof);

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int PP_GetAntiPeepingStatus(ref int privacyAlert, ref int snooze, ref int screenBlur);

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int PP_SetAntiPeepingFusionActive(int value);

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int PP_SetPrivacyAlertStatus(int status);

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int PP_SetPrivacyAlertSnooze(int value);

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int PP_SetPrivateLoginStatus(int value);

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int PP_GetCVShutterStatus();

        

        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern int PP_UninitPrivacyProtectionFusion();
        /// <summary>
        /// Signature for native code calling back into managed code with a single integer code; the
        /// meaning of that code is set by the native side.
        /// </summary>
        public delegate void metricsSendDelegate(int type);

        public delegate void privacyAlertTriggerDelegate();
        public delegate void cvShutterTriggerDelegate(int status);

        /// <summary>
        /// The delegate becomes a function pointer that stays valid only while the delegate object
        /// is reachable, so the caller must keep a reference for as long as native code may call
        /// it; the native return code is dropped.
        /// </summary>
        public static void MetricsSendRegister(metricsSendDelegate func)
        {
            GI_RegistCallBack(func);
        }

       
        public static int GetTouchCapability(ref int pad, ref int panel)
        {
            return GI_GetTouchAbility(ref pad, ref panel);
        }

        public static int GetTofCapability(ref int tof)
        {
            return GI_GetTofAbility(ref tof);
        }

        /// <summary>
        /// ret is never assigned from GI_StartListen, so this returns 0 whatever the native call
        /// reports.
        /// </summary>
        public static int StartGestureMonitor()
        {
            int ret = 0;
            GI_StartListen();
            return ret;
        }


        /// <summary>
        /// Like StartGestureMonitor, this returns 0 regardless of what GI_CloseListen returns.
        /// </summary>
        public static int StopGestureMonitor()
        {
            int ret = 0;
            GI_CloseListen();
            return ret;
        }

        /// <summary>
        /// type and val pass through unchecked, their meaning is defined natively, and the native
        /// result is discarded.
        /// </summary>
        public static void UpdateGestureSettings(int type, int val)
        {
            GI_SettingControl(type, val);
        }

        public static void UninitTofFusion()
        {
            GI_UninitTof();
        }

        /// <summary>
        /// The same delegate lifetime rule as MetricsSendRegister applies, but here the native
        /// registration result is returned.
        /// </summary>
        public static int PrivacyAlertNotifyRegister(privacyAlertTriggerDelegate func) {
            return PP_RegistPrivacyAlertCallBack(func);
        }

        public static int CVShutterNotifyRegister(cvShutterTriggerDelegate func) {
            return PP_RegistCVShutterCallBack(func);
        }

        /// <summary>
        /// Returns the native result unchanged, as do the other PP_ forwarders that follow.
        /// </summary>
        public static int ActivateCVShutterNotify() {
            return PP_ActivateCVShutterCallback();
        }

        public static int DeactivateCVShutterNotify() {
            return PP_DeactivateCVShutterCallback();
        }

        /// <summary>
        /// Calls the export whose name includes initialization, while GetPrivacyProtectionAbility
        /// calls a query-only export; both write the ability into pp by reference. The native
        /// parameter is named tof but carries this same int.
        /// </summary>
        public static int InitializeAndGetPrivacyProtectionAbility(ref int pp) {
            return PP_InitializeAndGetPrivacyProtectionAbility(ref pp);
        }

        public static int GetPrivacyProtectionAbility(ref int pp) {
            return PP_GetPrivacyProtectionAbility(ref pp);
        }

        /// <summary>
        /// All three ints travel by reference and come back holding whatever the native side wrote;
        /// the return value is the native status.
        /// </summary>
        public static int GetAntiPeepingStatus(ref int privacyAlert, ref int snooze, ref int screenBlur) {
            return PP_GetAntiPeepingStatus(ref privacyAlert, ref snooze, ref screenBlur);
        }

        public static int SetAntiPeepingFusionActive(int value) {
            return PP_SetAntiPeepingFusionActive(value);
        }

        public static int SetPrivacyAlertStatus(int status) {
            return PP_SetPrivacyAlertStatus(status);
        }

        public static int SetPrivacyAlertSnooze(int value) {
            return PP_SetPrivacyAlertSnooze(value);
        }

        public static int SetPrivateLoginStatus(int status) {
            return PP_SetPrivateLoginStatus(status);
        }

        /// <summary>
        /// Unlike the other getters, the status here is the return value itself rather than a ref
        /// parameter.
        /// </summary>
        public static int GetCVShutterStatus() {
            return PP_GetCVShutterStatus();
        }

        /// <summary>
        /// The native teardown's return value is dropped, so callers cannot see whether it
        /// succeeded.
        /// </summary>
        public static void UninitPrivacyProtectionFusion()
        {
            PP_UninitPrivacyProtectionFusion();
        }
    }
}
