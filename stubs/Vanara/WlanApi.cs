// Stand-in for Vanara.PInvoke.WlanApi (the WLAN service client), not served here: this machine runs no WLAN
// service, so opening a client handle fails as it does on Windows when WlanSvc is stopped, and nothing is notified.
using System;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public static class WlanApi
    {
        public delegate void WLAN_NOTIFICATION_CALLBACK(ref WLAN_NOTIFICATION_DATA data, IntPtr context);

        [Flags]
        public enum WLAN_NOTIFICATION_SOURCE : uint
        {
            WLAN_NOTIFICATION_SOURCE_NONE = 0,
            WLAN_NOTIFICATION_SOURCE_MSM = 0x8
        }

        public enum WLAN_NOTIFICATION_MSM
        {
            wlan_notification_msm_connected = 2,
            wlan_notification_msm_disconnected = 10
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WLAN_NOTIFICATION_DATA
        {
            public WLAN_NOTIFICATION_SOURCE NotificationSource;
            public uint NotificationCode;
            public Guid InterfaceGuid;
            public uint dwDataSize;
            public IntPtr pData;
        }

        public class SafeHWLANSESSION : SafeHandle
        {
            public SafeHWLANSESSION() : base(IntPtr.Zero, true)
            {
            }

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle()
            {
                return true;
            }
        }

        public static Win32Error WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out SafeHWLANSESSION clientHandle)
        {
            negotiatedVersion = 0;
            clientHandle = new SafeHWLANSESSION();
            return new Win32Error(Win32Error.ERROR_SERVICE_NOT_ACTIVE);
        }

        public static Win32Error WlanRegisterNotification(SafeHWLANSESSION clientHandle, WLAN_NOTIFICATION_SOURCE source, bool ignoreDuplicate,
            WLAN_NOTIFICATION_CALLBACK callback, IntPtr context, IntPtr reserved, out WLAN_NOTIFICATION_SOURCE previous)
        {
            previous = WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_NONE;
            return new Win32Error(Win32Error.ERROR_INVALID_HANDLE);
        }

        public struct WLAN_INTERFACE_INFO
        {
            public Guid InterfaceGuid;
            public string strInterfaceDescription;
        }

        public struct WLAN_BSS_ENTRY
        {
            public uint uPhyId;
            public byte[] dot11Bssid;
            public byte dot11BssType;
            public uint dot11BssPhyType;
            public int lRssi;
            public uint uLinkQuality;
            public bool bInRegDomain;
            public ushort usBeaconPeriod;
            public ulong ullTimestamp;
            public ulong ullHostTimestamp;
            public ushort usCapabilityInformation;
            public uint ulChCenterFrequency;
            public ushort[] wlanRateSet;
            public byte[] informationElements;
        }

        // No client handle opens here (see WlanOpenHandle), so no interface or network list is ever read.
        public static Win32Error WlanEnumInterfaces(SafeHWLANSESSION clientHandle, out WLAN_INTERFACE_INFO[] interfaces)
        {
            interfaces = new WLAN_INTERFACE_INFO[0];
            return new Win32Error(Win32Error.ERROR_INVALID_HANDLE);
        }

        public static Win32Error WlanGetNetworkBssList(SafeHWLANSESSION clientHandle, Guid interfaceGuid, out WLAN_BSS_ENTRY[] entries)
        {
            entries = new WLAN_BSS_ENTRY[0];
            return new Win32Error(Win32Error.ERROR_INVALID_HANDLE);
        }
    }
}
