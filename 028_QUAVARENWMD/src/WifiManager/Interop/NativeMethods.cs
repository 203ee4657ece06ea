using System;
using System.Linq;
using Vanara.PInvoke;
using static Vanara.PInvoke.WlanApi;

namespace WifiManager.Interop
{
    /// <summary>
    /// The wlanapi calls of the wrapper, on one client session opened on first use. A failed call throws its
    /// Win32 error; with no WLAN service every call throws, which callers take as "no interface".
    /// </summary>
    public static class NativeMethods
    {
        public const uint WLAN_CLIENT_VERSION_2 = 2;
        private static readonly object SessionLock = new object();
        private static SafeHWLANSESSION _session;

        internal static SafeHWLANSESSION OpenSession()
        {
            WlanOpenHandle(WLAN_CLIENT_VERSION_2, IntPtr.Zero, out _, out SafeHWLANSESSION session).ThrowIfFailed();
            return session;
        }

        private static SafeHWLANSESSION Session
        {
            get
            {
                lock (SessionLock)
                {
                    if (_session == null || _session.IsInvalid)
                    {
                        _session = OpenSession();
                    }
                    return _session;
                }
            }
        }

        public static WLAN_INTERFACE_INFO[] EnumInterfaces()
        {
            WlanEnumInterfaces(Session, IntPtr.Zero, out WLAN_INTERFACE_INFO[] interfaces).ThrowIfFailed();
            return interfaces;
        }

        public static WLAN_AVAILABLE_NETWORK[] GetAvailableNetworkList(Guid interfaceId)
        {
            WlanGetAvailableNetworkList(Session, interfaceId, 0, IntPtr.Zero, out WLAN_AVAILABLE_NETWORK[] networks).ThrowIfFailed();
            return networks;
        }

        public static WLAN_BSS_ENTRY[] GetNetworkBssList(Guid interfaceId)
        {
            WlanGetNetworkBssList(Session, interfaceId, null, (int)BssType.Any, false, IntPtr.Zero, out WLAN_BSS_ENTRY[] entries).ThrowIfFailed();
            return entries;
        }

        /// <summary>The connection of the interface, or null when it is not connected.</summary>
        public static WLAN_CONNECTION_ATTRIBUTES? QueryCurrentConnection(Guid interfaceId)
        {
            return WlanQueryCurrentConnection(Session, interfaceId, out WLAN_CONNECTION_ATTRIBUTES attributes).Succeeded
                ? attributes : (WLAN_CONNECTION_ATTRIBUTES?)null;
        }

        public static string[] GetProfileList(Guid interfaceId)
        {
            WlanGetProfileList(Session, interfaceId, IntPtr.Zero, out string[] names).ThrowIfFailed();
            return names;
        }

        public static bool SetProfile(Guid interfaceId, string profileXml)
        {
            return WlanSetProfile(Session, interfaceId, 0, profileXml, null, true, IntPtr.Zero, out _).Succeeded;
        }

        public static bool SetProfileEapXmlUserData(Guid interfaceId, string profileName, string userDataXml)
        {
            return WlanSetProfileEapXmlUserData(Session, interfaceId, profileName, 0, userDataXml, IntPtr.Zero).Succeeded;
        }

        public static bool DeleteProfile(Guid interfaceId, string profileName)
        {
            return WlanDeleteProfile(Session, interfaceId, profileName, IntPtr.Zero).Succeeded;
        }

        public static void Scan(Guid interfaceId)
        {
            WlanScan(Session, interfaceId, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero).ThrowIfFailed();
        }

        public static void Connect(Guid interfaceId, string profileName, BssType bssType, byte[] bssid)
        {
            var parameters = new WLAN_CONNECTION_PARAMETERS { strProfile = profileName, dot11BssType = (int)bssType, pDesiredBssid = bssid };
            WlanConnect(Session, interfaceId, ref parameters, IntPtr.Zero).ThrowIfFailed();
        }

        public static bool Disconnect(Guid interfaceId)
        {
            return WlanDisconnect(Session, interfaceId, IntPtr.Zero).Succeeded;
        }

        internal static byte[] ParseMac(string bssid)
        {
            return bssid.Split(':', '-').Select(h => Convert.ToByte(h, 16)).ToArray();
        }
    }
}
