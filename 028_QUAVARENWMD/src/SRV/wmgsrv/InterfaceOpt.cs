/*
 * Declares the Wi-Fi operation contract and a Bands enum for the 2.4, 5 and 6 GHz bands. IWifiOpt
 * covers setup and teardown, listing interfaces, network groups, BSS entries and profile names,
 * and profile updates in three overloads. The overloads take a certificate flag, a user name with
 * a password, or a password alone. It also covers profile deletion, connecting and disconnecting
 * by interface GUID, timed scans and two int-carrying events.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using QUAVAREN.WMD.Logger;
using WifiManager;
using WifiManager.Extensions;
using WifiManager.Data;
using System.Security.Principal;
using QUAVAREN.WMD.Models;
using static System.Collections.Specialized.BitVector32;
using System.Runtime.InteropServices.ComTypes;
using Evritra.Device.CertificateValidation;
using static WifiManager.Interop.NativeMethods;
using static System.Net.Mime.MediaTypeNames;

namespace QUAVAREN.WMD.SRV.wmgsrv
{
    public enum Bands
    {
        B2_4G,
        B5G,
        B6G
    }
    internal interface IWifiOpt
    {
        void Init();
        void UnInit();
        IEnumerable<InterfaceConnectionInfo> EnumerateInterfaceConnections();
        Dictionary<string, AvailableNetworkGroupPack> GetWifiGroupInfo();
        List<BssNetworkPack> EnumerateBssNetworks();
        IEnumerable<string> EnumerateProfileNames();
        bool UpdateProfile(Guid interfaceGuid, string ssid, uint aa, uint ca, bool isusecert);
        bool UpdateProfile(Guid interfaceGuid, string ssid, uint aa, uint ca, string username, string password);
        bool UpdateProfile(Guid interfaceGuid, string ssid, uint aa, uint ca, string password);
        bool DeleteProfile(Guid interfaceGuid, string profilename);

        /// <summary>
        /// Connecting is the only asynchronous member. ScanNetworksAsync and ScanSsid return their
        /// bool synchronously after waiting up to the timeout.
        /// </summary>
        Task<bool> ConnnectAp(Guid interfaceGuid, string profileName, BssType bssType, string bssid);
        bool DisConnectAp(Guid interfaceGuid);
        string GetCurrentBSSID();
        bool ScanNetworksAsync(TimeSpan timeout);

        bool ScanSsid(TimeSpan timeout,string ssid);

        List<AvailableNetworkPack> GetAvailableNetworkList();

        event EventHandler<int> OnScanCompeleted;
        event EventHandler<int> OnSignalQualityChanged;
    }
}
