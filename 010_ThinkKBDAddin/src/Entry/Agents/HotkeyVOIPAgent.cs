using Evritra.CertificateValidation;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ThinkKBDAddin.PayloadTypes;

namespace ThinkKBDAddin.Entry.Agents
{
    /// <summary>
    /// VOIP hotkeys (answer/hang up in Skype for Business 2016 or Teams): the VOIP functions of the base utility
    /// driver DLL, loaded only when it passes the signature check.
    /// </summary>
    class HotkeyVOIPAgent
    {
        private const string VOIPAPI_GETVERSION = "GetVOIPVersion";
        private const string VOIPAPI_GETSELECTEDAPP = "GetVOIPSelectedApp";

        /// <summary>
        /// True when the driver has VOIP hotkeys (a nonzero VOIP version); kbdVersion gets the keyboard version.
        /// </summary>
        public bool GetCapabilty(ref int kbdVersion)
        {
            uint version = 0;
            if (new BaseUtilityAgent().GetKeyboardVersion(ref version))
            {
                kbdVersion = (int)version;
            }

            uint voipVersion = 0;
            var getVersion = (BaseUtilityAPI.LFPGEVOIPVERSION)GetVOIPFunction(VOIPAPI_GETVERSION, typeof(BaseUtilityAPI.LFPGEVOIPVERSION));
            return getVersion != null && getVersion(ref voipVersion) && voipVersion != 0;
        }

        /// <summary>
        /// Each VOIP application the hotkeys can drive, the one the driver has selected marked; empty without the driver.
        /// </summary>
        public List<SupportedApp> GetVOIPSettings()
        {
            var apps = new List<SupportedApp>();
            uint selected = 0;
            var getSelected = (BaseUtilityAPI.LFPGEVOISELECTEDAPP)GetVOIPFunction(VOIPAPI_GETSELECTEDAPP, typeof(BaseUtilityAPI.LFPGEVOISELECTEDAPP));
            if (getSelected == null || !getSelected(ref selected))
            {
                return apps;
            }

            for (var app = VoipSupportApp.VOIP_APP_SKYPE_2016; app < VoipSupportApp.VOIP_APP_MAX; app++)
            {
                apps.Add(new SupportedApp { AppName = app.ToString(), IsSupported = true, IsSelected = (uint)app == selected });
            }
            return apps;
        }

        private static Delegate GetVOIPFunction(string name, Type type)
        {
            try
            {
                string path = BaseUtilityAPI.GetVOIPDllPath();
                if (string.IsNullOrEmpty(path) || FileValidator.GetTrustStatus(path) != TrustStatus.Trusted)
                {
                    LogUtil.Logger.Error("VOIP interface not trusted - " + path);
                    return null;
                }

                IntPtr module = NativeMethods.LoadLibrary(path);
                IntPtr proc = module == IntPtr.Zero ? IntPtr.Zero : NativeMethods.GetProcAddress(module, name);
                return proc == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(proc, type);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("GetVOIPFunction: " + ex.Message);
                return null;
            }
        }
    }
}
