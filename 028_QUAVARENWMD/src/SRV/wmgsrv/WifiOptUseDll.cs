/*
 * Implements IWifiOpt by forwarding connection, profile, scan and enumeration calls to the
 * WifiManager library, through either Wireless.ManagerWifi or NativeWifi. Init subscribes to a
 * WlanNotificationClient. Its callback logs scan and connection events, raises OnScanCompeleted
 * when the scan list is refreshed and raises OnSignalQualityChanged with the reported quality.
 * UnInit removes that subscription, so Init must have run first.
 */
using QUAVAREN.WMD.Logger;
using QUAVAREN.WMD.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using WifiManager;
using WifiManager.Win32.BaseMethod;
using Wireless = WifiManager.Wireless;

namespace QUAVAREN.WMD.SRV.wmgsrv
{
    public class WifiOptUseDll : IWifiOpt
    {
        /// <summary>
        /// Assigned only in Init and dereferenced by UnInit.
        /// </summary>
        private WlanNotificationClient m_NotificationClient;
        public event EventHandler<int> OnScanCompeleted;
        public event EventHandler<int> OnSignalQualityChanged;

        /// <summary>
        /// A null or empty bssid selects the overload without a BSSID; any other value is passed
        /// through as given.
        /// </summary>
        public Task<bool> ConnnectAp(Guid interfaceGuid, string profileName, WifiManager.BssType bssType,string bssid)
        {
            bool isnonebssid = false ;
            if (string.IsNullOrEmpty(bssid))
            {
                isnonebssid = true;
            }
            if (isnonebssid)
            {
                return Wireless.ManagerWifi.ConnnectAp(interfaceGuid, profileName, bssType);
            }
            else
            {
                return Wireless.ManagerWifi.ConnnectAp(interfaceGuid, profileName, bssType, bssid);
            }
        }

        public bool DisConnectAp(Guid interfaceGuid)
        {
            return Wireless.ManagerWifi.DisConnectAp(interfaceGuid);
        }

        public bool DeleteProfile(Guid interfaceGuid, string profilename)
        {
            return Wireless.ManagerWifi.DeleteProfile(interfaceGuid,profilename);
        }

        public List<BssNetworkPack> EnumerateBssNetworks()
        {
            return NativeWifi.EnumerateBssNetworks();
        }

        public IEnumerable<InterfaceConnectionInfo> EnumerateInterfaceConnections()
        {
            return NativeWifi.EnumerateInterfaceConnections();
        }

        public IEnumerable<string> EnumerateProfileNames()
        {
            return NativeWifi.EnumerateProfileNames();
        }

        public Dictionary<string, AvailableNetworkGroupPack> GetWifiGroupInfo()
        {         
            return Wireless.ManagerWifi.GetWifiGroupInfo("");
        }

        public void Init()
        {
            m_NotificationClient = new WlanNotificationClient();
            m_NotificationClient.NotificationReceived += M_NotificationClient_NotificationReceived;
        }

        private void M_NotificationClient_NotificationReceived(object sender, WifiManager.Win32.NativeMethod.WLAN_NOTIFICATION_DATA data)
        {
            // A notification code only has meaning together with its source. Each source is
            // therefore handled in its own branch, and notifications from other sources are
            // ignored.
            const uint acm = 0X8;
            const uint msm = 0X10;
            const uint signalQualityChange = 8;
            uint notificationCode = data.NotificationCode;
            uint notificationSource= data.NotificationSource;
            if (notificationSource == acm)
            {
                switch (notificationCode)
                {
                    // Code 7 is only logged; subscribers are notified on code 26 instead.
                    case 7:
                        QUAVAREN.WMD.Logger.Log.LogDebug("WifiOperator", "*******Wifi Scan Completed! *******");
                        break;
                    case 11:
                        try
                        {
                            // The code 11 payload is read as connection notification data. A
                            // non-zero reason code is converted to text in a 512-character buffer
                            // and logged. Any failure while reading it is logged rather than
                            // escaping the callback.
                            var cnData = Marshal.PtrToStructure<WifiManager.Win32.NativeMethod.WLAN_CONNECTION_NOTIFICATION_DATA>(data.pData);
                            var reasonCode = cnData.wlanReasonCode;
                            if (reasonCode != 0)
                            {
                                StringBuilder exceptionMessageBuilder = new StringBuilder(512);
                                WifiManager.Win32.NativeMethod.WlanReasonCodeToString(reasonCode, exceptionMessageBuilder.Capacity, exceptionMessageBuilder, IntPtr.Zero);
                                Log.LogDebug("Exception", exceptionMessageBuilder.ToString());
                            }
                        }
                        catch(Exception ex)
                        {
                            Logger.LogExcepion.Log(ex);
                        }                        
                        break;
                    case 26:
                        Log.LogDebug("WifiOperator", "*******Wifi Scan List Reflashed! *******");
                        // Subscribers receive 0 as the argument on every scan-list refresh.
                        if(OnScanCompeleted != null)
                        {
                            OnScanCompeleted.Invoke(this, 0);
                        }
                        break;
                    default:
                        break;
                }
            }
            else if(notificationSource == msm)
            {
                if (notificationCode == signalQualityChange && OnSignalQualityChanged != null)
                {
                    // An empty payload is skipped, since reading four bytes from pData needs data
                    // to be present.
                    if (data.dwDataSize <= 0)
                    {
                        return;
                    }

                    // The first 32-bit integer of the payload is taken as the signal quality and
                    // passed unchanged to subscribers.
                    int signalQuality = Marshal.ReadInt32(data.pData);
                    OnSignalQualityChanged.Invoke(this, signalQuality);
                }
            }
        }

        public bool ScanNetworksAsync(TimeSpan timeout)
        {
            // Blocks the calling thread on Result until the library scan finishes. It returns true
            // when the scan returned at least one item.
            if(Wireless.ManagerWifi.ScanNetworksAsync(timeout).Result.Count() > 0)
            {
                return true;
            }

            return false;
        }
        
        public void UnInit()
        {
            // Requires Init to have run, since m_NotificationClient is only assigned there.
            m_NotificationClient.NotificationReceived -= M_NotificationClient_NotificationReceived;
        }

        public bool UpdateProfile(Guid interfaceGuid, string ssid, uint aa, uint ca, bool isusecert)
        {
            return Wireless.ManagerWifi.UpdateProfile(interfaceGuid, ssid, aa, ca,isusecert);
        }

        public bool UpdateProfile(Guid interfaceGuid, string ssid, uint aa, uint ca,string username,string password)
        {
            return Wireless.ManagerWifi.UpdateProfile(interfaceGuid, ssid, aa, ca,username,password);
        }

        public bool UpdateProfile(Guid interfaceGuid, string ssid, uint aa, uint ca, string password)
        {
            return Wireless.ManagerWifi.UpdateProfile(interfaceGuid, ssid, aa, ca, password);
        }

        public string GetCurrentBSSID()
        {
            return Wireless.ManagerWifi.GetCurrentBSSID();
        }

        public List<AvailableNetworkPack> GetAvailableNetworkList()
        {
            // Copies the enumeration into a new list, so the caller gets a list it can modify.
            return new List<AvailableNetworkPack>(NativeWifi.EnumerateAvailableNetworks());
        }

        public bool ScanSsid(TimeSpan timeout, string ssid)
        {
            // Always throws NotSupportedException, whatever the arguments.
            throw new NotSupportedException();
        }
    }
}
