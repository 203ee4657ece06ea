using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WifiManager.Win32
{
    /// <summary>The notification shapes the wrapper hands to its listeners, as wlanapi defines them.</summary>
    public static class NativeMethod
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct WLAN_NOTIFICATION_DATA
        {
            public uint NotificationSource;
            public uint NotificationCode;
            public Guid InterfaceGuid;
            public uint dwDataSize;
            public IntPtr pData;
        }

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

        public static uint WlanReasonCodeToString(uint reasonCode, int bufferSize, StringBuilder stringBuffer, IntPtr reserved)
        {
            return (uint)Vanara.PInvoke.WlanApi.WlanReasonCodeToString(reasonCode, (uint)bufferSize, stringBuffer, reserved).ToHRESULT();
        }
    }
}
