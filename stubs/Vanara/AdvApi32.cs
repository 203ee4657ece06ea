// Stand-in for Vanara.PInvoke.AdvApi32 (the Windows service control manager), not served here: the manager opens,
// and no Windows service exists on this machine, so a service cannot be opened and no status change is reported.
using System;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public static partial class AdvApi32
    {
        public delegate void PFN_SC_NOTIFY_CALLBACK(IntPtr pParameter);

        [Flags]
        public enum ScManagerAccessTypes : uint
        {
            SC_MANAGER_CONNECT = 0x0001
        }

        [Flags]
        public enum ServiceAccessTypes : uint
        {
            SERVICE_QUERY_STATUS = 0x0004
        }

        [Flags]
        public enum SERVICE_NOTIFY_FLAGS : uint
        {
            SERVICE_NOTIFY_STOPPED = 0x1,
            SERVICE_NOTIFY_RUNNING = 0x8
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SERVICE_NOTIFY_2
        {
            public uint dwVersion;
            public IntPtr pfnNotifyCallback;
            public IntPtr pContext;
            public uint dwNotificationStatus;
            public uint dwCurrentState;
            public SERVICE_NOTIFY_FLAGS dwNotificationTriggered;
        }

        public class SafeSC_HANDLE : SafeHandle
        {
            public SafeSC_HANDLE(IntPtr handle) : base(IntPtr.Zero, true)
            {
                SetHandle(handle);
            }

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle()
            {
                return true;
            }
        }

        public static SafeSC_HANDLE OpenSCManager(string machineName, string databaseName, ScManagerAccessTypes access)
        {
            return new SafeSC_HANDLE(new IntPtr(1));
        }

        public static SafeSC_HANDLE OpenService(SafeSC_HANDLE manager, string serviceName, ServiceAccessTypes access)
        {
            return new SafeSC_HANDLE(IntPtr.Zero);
        }

        public static Win32Error NotifyServiceStatusChange(SafeSC_HANDLE service, SERVICE_NOTIFY_FLAGS notifyMask, IntPtr notifyBuffer)
        {
            return new Win32Error(Win32Error.ERROR_INVALID_HANDLE);
        }
    }
}
