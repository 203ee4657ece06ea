// Stand-in for Vanara.PInvoke.WlanApi (the WLAN service client), not served here: this machine runs no WLAN
// service, so opening a client handle fails as it does on Windows when WlanSvc is stopped, and nothing is notified,
// unless a device-state file (WlanDeviceState) describes the Wi-Fi interfaces and the networks they see. Then the
// calls answer from that file: interfaces, networks and BSS entries, profiles, scan, connect and disconnect (which
// change the file) and their notifications.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Vanara.PInvoke
{
    public static class WlanApi
    {
        public delegate void WLAN_NOTIFICATION_CALLBACK(ref WLAN_NOTIFICATION_DATA data, IntPtr context);

        [Flags]
        public enum WLAN_NOTIFICATION_SOURCE : uint
        {
            WLAN_NOTIFICATION_SOURCE_NONE = 0,
            WLAN_NOTIFICATION_SOURCE_ACM = 0x8,
            WLAN_NOTIFICATION_SOURCE_MSM = 0x10,
            WLAN_NOTIFICATION_SOURCE_ALL = 0xFFFF
        }

        public enum WLAN_NOTIFICATION_ACM
        {
            wlan_notification_acm_scan_complete = 7,
            wlan_notification_acm_connection_complete = 10,
            wlan_notification_acm_connection_attempt_fail = 11,
            wlan_notification_acm_disconnected = 21,
            wlan_notification_acm_scan_list_refresh = 26
        }

        public enum WLAN_NOTIFICATION_MSM
        {
            wlan_notification_msm_connected = 2,
            wlan_notification_msm_signal_quality_change = 8,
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

            internal SafeHWLANSESSION(IntPtr session) : base(IntPtr.Zero, true)
            {
                SetHandle(session);
            }

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle()
            {
                WlanDeviceState.CloseSession(handle);
                return true;
            }
        }

        public enum WLAN_INTERFACE_STATE
        {
            wlan_interface_state_connected = 1,
            wlan_interface_state_disconnected = 4
        }

        public struct WLAN_AVAILABLE_NETWORK
        {
            public string strProfileName;
            public string dot11Ssid;
            public int dot11BssType;
            public uint wlanSignalQuality;
            public bool bSecurityEnabled;
            public uint dot11DefaultAuthAlgorithm;
            public uint dot11DefaultCipherAlgorithm;
        }

        public struct WLAN_CONNECTION_ATTRIBUTES
        {
            public WLAN_INTERFACE_STATE isState;
            public string strProfileName;
            public string dot11Ssid;
            public byte[] dot11Bssid;
            public uint wlanSignalQuality;
            public uint ulRxRate;
            public uint ulTxRate;
        }

        public struct WLAN_CONNECTION_PARAMETERS
        {
            public string strProfile;
            public byte[] pDesiredBssid;
            public int dot11BssType;
        }

        /// <summary>Payload of the connection notifications, laid out as the service sends it.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WLAN_CONNECTION_NOTIFICATION_DATA
        {
            public int wlanConnectionMode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strProfileName;
            public uint uSSIDLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ucSSID;
            public int dot11BssType;
            public int bSecurityEnabled;
            public uint wlanReasonCode;
            public uint dwFlags;
            public IntPtr strProfileXml;
        }

        public static Win32Error WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out SafeHWLANSESSION clientHandle)
        {
            negotiatedVersion = 0;
            clientHandle = new SafeHWLANSESSION();
            if (!WlanDeviceState.Exists)
            {
                return new Win32Error(Win32Error.ERROR_SERVICE_NOT_ACTIVE);
            }
            negotiatedVersion = 2;
            clientHandle = new SafeHWLANSESSION(WlanDeviceState.NewSession());
            return Win32Error.ERROR_SUCCESS;
        }

        public static Win32Error WlanRegisterNotification(SafeHWLANSESSION clientHandle, WLAN_NOTIFICATION_SOURCE source, bool ignoreDuplicate,
            WLAN_NOTIFICATION_CALLBACK callback, IntPtr context, IntPtr reserved, out WLAN_NOTIFICATION_SOURCE previous)
        {
            previous = WLAN_NOTIFICATION_SOURCE.WLAN_NOTIFICATION_SOURCE_NONE;
            if (clientHandle == null || clientHandle.IsInvalid)
            {
                return new Win32Error(Win32Error.ERROR_INVALID_HANDLE);
            }
            WlanDeviceState.Register(clientHandle.DangerousGetHandle(), source, callback, context);
            return Win32Error.ERROR_SUCCESS;
        }

        public static Win32Error WlanEnumInterfaces(SafeHWLANSESSION clientHandle, IntPtr reserved, out WLAN_INTERFACE_INFO[] interfaces)
        {
            WLAN_INTERFACE_INFO[] result = null;
            Win32Error error = Call(clientHandle, () => result = WlanDeviceState.Interfaces());
            interfaces = result;
            return error;
        }

        public static Win32Error WlanGetAvailableNetworkList(SafeHWLANSESSION clientHandle, Guid interfaceGuid, uint flags, IntPtr reserved,
            out WLAN_AVAILABLE_NETWORK[] networks)
        {
            WLAN_AVAILABLE_NETWORK[] result = null;
            Win32Error error = Call(clientHandle, () => result = WlanDeviceState.AvailableNetworks(interfaceGuid));
            networks = result;
            return error;
        }

        public static Win32Error WlanGetNetworkBssList(SafeHWLANSESSION clientHandle, Guid interfaceGuid, string ssid, int bssType, bool securityEnabled,
            IntPtr reserved, out WLAN_BSS_ENTRY[] entries)
        {
            WLAN_BSS_ENTRY[] result = null;
            Win32Error error = Call(clientHandle, () => result = WlanDeviceState.BssEntries(interfaceGuid, ssid));
            entries = result;
            return error;
        }

        public static Win32Error WlanQueryCurrentConnection(SafeHWLANSESSION clientHandle, Guid interfaceGuid, out WLAN_CONNECTION_ATTRIBUTES attributes)
        {
            WLAN_CONNECTION_ATTRIBUTES result = default(WLAN_CONNECTION_ATTRIBUTES);
            Win32Error error = Call(clientHandle, () => result = WlanDeviceState.Connection(interfaceGuid));
            attributes = result;
            return error.Succeeded && result.isState != WLAN_INTERFACE_STATE.wlan_interface_state_connected
                ? new Win32Error(Win32Error.ERROR_INVALID_STATE) : error;
        }

        public static Win32Error WlanGetProfileList(SafeHWLANSESSION clientHandle, Guid interfaceGuid, IntPtr reserved, out string[] profileNames)
        {
            string[] result = null;
            Win32Error error = Call(clientHandle, () => result = WlanDeviceState.ProfileNames(interfaceGuid));
            profileNames = result;
            return error;
        }

        public static Win32Error WlanSetProfile(SafeHWLANSESSION clientHandle, Guid interfaceGuid, uint flags, string profileXml, string allUserProfileSecurity,
            bool overwrite, IntPtr reserved, out uint reasonCode)
        {
            uint reason = 0;
            Win32Error error = Call(clientHandle, () => reason = WlanDeviceState.SetProfile(interfaceGuid, profileXml, overwrite));
            reasonCode = reason;
            return error.Succeeded && reason != 0 ? new Win32Error(Win32Error.ERROR_BAD_PROFILE) : error;
        }

        public static Win32Error WlanSetProfileEapXmlUserData(SafeHWLANSESSION clientHandle, Guid interfaceGuid, string profileName, uint flags,
            string eapXmlUserData, IntPtr reserved)
        {
            bool found = false;
            Win32Error error = Call(clientHandle, () => found = WlanDeviceState.SetUserData(interfaceGuid, profileName, eapXmlUserData));
            return error.Succeeded && !found ? new Win32Error(Win32Error.ERROR_NOT_FOUND) : error;
        }

        public static Win32Error WlanDeleteProfile(SafeHWLANSESSION clientHandle, Guid interfaceGuid, string profileName, IntPtr reserved)
        {
            bool found = false;
            Win32Error error = Call(clientHandle, () => found = WlanDeviceState.DeleteProfile(interfaceGuid, profileName));
            return error.Succeeded && !found ? new Win32Error(Win32Error.ERROR_NOT_FOUND) : error;
        }

        public static Win32Error WlanScan(SafeHWLANSESSION clientHandle, Guid interfaceGuid, IntPtr pDot11Ssid, IntPtr pIeData, IntPtr reserved)
        {
            return Call(clientHandle, () => WlanDeviceState.Scan(interfaceGuid));
        }

        public static Win32Error WlanConnect(SafeHWLANSESSION clientHandle, Guid interfaceGuid, ref WLAN_CONNECTION_PARAMETERS parameters, IntPtr reserved)
        {
            WLAN_CONNECTION_PARAMETERS p = parameters;
            return Call(clientHandle, () => WlanDeviceState.Connect(interfaceGuid, p));
        }

        public static Win32Error WlanDisconnect(SafeHWLANSESSION clientHandle, Guid interfaceGuid, IntPtr reserved)
        {
            return Call(clientHandle, () => WlanDeviceState.Disconnect(interfaceGuid));
        }

        public static Win32Error WlanReasonCodeToString(uint reasonCode, uint bufferSize, StringBuilder stringBuffer, IntPtr reserved)
        {
            stringBuffer.Clear();
            stringBuffer.Append(WlanDeviceState.ReasonText(reasonCode));
            return Win32Error.ERROR_SUCCESS;
        }

        private static Win32Error Call(SafeHWLANSESSION clientHandle, Action call)
        {
            if (clientHandle == null || clientHandle.IsInvalid)
            {
                return new Win32Error(Win32Error.ERROR_INVALID_HANDLE);
            }
            try
            {
                call();
                return Win32Error.ERROR_SUCCESS;
            }
            catch (KeyNotFoundException)
            {
                return new Win32Error(Win32Error.ERROR_NOT_FOUND);
            }
        }

        public struct WLAN_INTERFACE_INFO
        {
            public Guid InterfaceGuid;
            public string strInterfaceDescription;
        }

        public struct WLAN_BSS_ENTRY
        {
            public string dot11Ssid;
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

        // The short forms some callers use: the interfaces, and every BSS an interface sees.
        public static Win32Error WlanEnumInterfaces(SafeHWLANSESSION clientHandle, out WLAN_INTERFACE_INFO[] interfaces)
        {
            return WlanEnumInterfaces(clientHandle, IntPtr.Zero, out interfaces);
        }

        public static Win32Error WlanGetNetworkBssList(SafeHWLANSESSION clientHandle, Guid interfaceGuid, out WLAN_BSS_ENTRY[] entries)
        {
            return WlanGetNetworkBssList(clientHandle, interfaceGuid, null, 3, false, IntPtr.Zero, out entries);
        }
    }
}
