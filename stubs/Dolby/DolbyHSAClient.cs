// Stand-in for the Dolby HSA support client (DolbyHSASupport.DolbyHSAClient), which talks to the Dolby hardware
// support app's service: it runs when the device-state file says "hsa" (default true); its switch, profile, CSD
// flag and SKU ("hsaSku", default true: the dynamic profile is sold on this device) live in that file, and a
// change made through it calls the registered native callback with (type, value).
using System;
using System.Runtime.InteropServices;
using System.Threading;
using DolbyDAX;

namespace DolbyHSASupport
{
    public class DolbyHSAClient
    {
        private delegate void Callback(int type, int value);

        private Callback _callback;

        public int Initialize() => DolbyDeviceState.Get("hsa", true) ? 0 : -1;

        public void GetVersionNumber(ref int ver, ref int rev, ref int spr, ref int eng)
        {
            var parts = DolbyDeviceState.Get("hsaVersion", "1.0.0.0").Split('.');
            ver = int.Parse(parts[0]);
            rev = int.Parse(parts[1]);
            spr = int.Parse(parts[2]);
            eng = int.Parse(parts[3]);
        }

        public bool GetDolbyEnabled() => DolbyDeviceState.Get("dolbyEnable", true);

        public void SetDolbyEnabled(bool enabled)
        {
            DolbyDeviceState.Set("dolbyEnable", enabled);
            _callback?.Invoke(0, enabled ? 1 : 0);
        }

        public int GetActiveProfile() => DolbyDeviceState.Get("activeProfile", 0);

        public void SetActiveProfile(int value)
        {
            DolbyDeviceState.Set("activeProfile", value);
            _callback?.Invoke(1, value);
        }

        public bool GetCSDEnabled() => DolbyDeviceState.Get("hsaCsd", false);

        public void SetCSDEnabled(bool value)
        {
            DolbyDeviceState.Set("hsaCsd", value);
            _callback?.Invoke(2, value ? 1 : 0);
        }

        public bool GetECourseSupported() => DolbyDeviceState.Get("hsaECourse", false);

        public bool GetSKU() => DolbyDeviceState.Get("hsaSku", true);

        public void CallbackRegister(IntPtr callback)
        {
            _callback = Marshal.GetDelegateForFunctionPointer<Callback>(callback);
        }

        /// <summary>
        /// Returns when the HSA service ends; the stand-in's service runs as long as the process.
        /// </summary>
        public long WaitForCallBack()
        {
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
