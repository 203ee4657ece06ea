using System;
using System.Runtime.InteropServices;

namespace RenveVel.Utilities
{
    /// <summary>
    /// powrprof's suspend/resume notification: the callback learns of suspend (PBT_APMSUSPEND) and resume.
    /// </summary>
    public static class PInvokeHelperNativeMethods
    {
        public const uint DEVICE_NOTIFY_CALLBACK = 2;

        public const uint PBT_APMSUSPEND = 4;

        public const uint ERROR_SUCCESS = 0;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate uint DeviceNotifyCallbackRoutine(IntPtr context, uint type, IntPtr setting);

        [StructLayout(LayoutKind.Sequential)]
        public struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            public IntPtr Callback;
            public IntPtr Context;
        }

        [DllImport("powrprof.dll", SetLastError = true)]
        public static extern uint PowerRegisterSuspendResumeNotification(uint flags, ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient, ref IntPtr registrationHandle);
    }
}
