// Stand-in for Vanara.PInvoke.SetupAPI (the Windows device installer's device lists), not served here: this
// machine has no Windows device classes, so the list of present devices of any class is empty.
using System;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public static class SetupAPI
    {
        [Flags]
        public enum DIGCF : uint
        {
            DIGCF_PRESENT = 0x2
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        public class SafeHDEVINFO : SafeHandle
        {
            public SafeHDEVINFO() : base(IntPtr.Zero, true)
            {
                SetHandle(new IntPtr(1));
            }

            public override bool IsInvalid => handle == IntPtr.Zero;

            public bool IsNull => handle == IntPtr.Zero;

            protected override bool ReleaseHandle()
            {
                return true;
            }
        }

        public static SafeHDEVINFO SetupDiGetClassDevs(Guid classGuid, string enumerator, HWND parent, DIGCF flags)
        {
            return new SafeHDEVINFO();
        }

        public static bool SetupDiEnumDeviceInfo(SafeHDEVINFO deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData)
        {
            return false;
        }

        public static bool SetupDiDestroyDeviceInfoList(SafeHDEVINFO deviceInfoSet)
        {
            return true;
        }
    }
}
