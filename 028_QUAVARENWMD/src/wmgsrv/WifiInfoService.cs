/*
 * Exposes Wi-Fi scanning, listing, scoring and connecting as a lazily created singleton that
 * drives an IWifiOpt operator. GetInstance builds the service and its operator, Start re-runs that
 * setup when the operator is missing, and Stop releases the operator and clears it. Network lists
 * come either from the operator's live group data (GetWifiList) or from a JSON snapshot
 * (GetWifiListV2 through GetBssNetworkInfo). Each entry is fed into a per-interface
 * ChannelScoreManager and then scored by ScoreManager in a second pass. GetWifiListV2 saves the
 * strongest hidden network's profile name, which ConnectV2 uses later. m_TotalSpeed, measured
 * during ScanNetworksAsync, lowers the utilization estimates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using QUAVAREN.WMD.Logger;
using QUAVAREN.WMD.Models;
using QUAVAREN.WMD.SRV;
using QUAVAREN.WMD.SRV.common;
using QUAVAREN.WMD.SRV.prisrv.Interfaces;
using QUAVAREN.WMD.SRV.srv;
using QUAVAREN.WMD.SRV.wmgsrv;
using NorveFen;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WifiManager.IeParser;
using WifiManager.Wireless;
using static QUAVAREN.WMD.Logger.Log;

namespace QUAVAREN.WMD.wmgsrv
{
    /// <summary>
    /// Registers itself with CommonService in its private constructor, so instances are created
    /// only through GetInstance.
    /// </summary>
    public class WifiInfoService : ServiceBase, IService
    {
        /// <summary>
        /// Wifi operation instance,read and connect
        /// </summary>
        IWifiOpt m_WifiOpter;
        /// <summary>
        /// singleton for Wifioperator
        /// </summary>
        static WifiInfoService m_Instance;
        /// <summary>
        /// singleton for Wifioperator
        /// </summary>
        public static WifiInfoService GetInstance()
        {
            if (m_Instance != null) return m_Instance;

            // Double-checked locking: only one thread at a time can build the instance, and the
            // second check stops a thread that waited on the lock from building another.
            lock (_lockobj)
            {
                if (m_Instance == null)
                {
                    // ExceptionHandler.GetInstance is called before the service is constructed.
                    ExceptionHandler.GetInstance();
                    // The instance is stored after the operator is initialised. If
                    // InitWifiOperator throws, the exception is only logged and callers still get
                    // this instance with m_WifiOpter possibly null. Calls that use CheckWifiOpt
                    // then fail with "Wifi Operation Instance is NULL!".
                    WifiInfoService instance = new WifiInfoService();
                    try
                    {
                        // Creates the operator and subscribes to scan completion before the
                        // instance becomes visible to other threads.
                        instance.InitWifiOperator();
                    }
                    catch (Exception ex)
                    {
                        QUAVAREN.WMD.Logger.LogExcepion.Log(ex);
                    }
                    System.Threading.Volatile.Write(ref m_Instance, instance);
                    return m_Instance;
                }
                else
                {
                    return m_Instance;
                }
            }
        }

        /// <summary>
        /// The null guard lets this run more than once. Start after GetInstance does not create a
        /// second operator, and Start after Stop (which nulls m_WifiOpter) builds a new one and
        /// subscribes it again.
        /// </summary>
        void InitWifiOperator()
        {
            if (this.m_WifiOpter == null)
            {
                m_WifiOpter = new WifiOptUseDll();
                // Init runs before the event subscription, so scan completions are handled only on
                // an operator that has been initialised.
                m_WifiOpter.Init();
                this.m_WifiOpter.OnScanCompeleted += new EventHandler<int>(M_WifiOpter_OnScanCompeleted);
            }
        }

        /// <summary>
        /// Acts only when a score handler is registered and the mode is EventTrigger. It forwards a
        /// BssNetworkInfo in which both SignalStrength and Score hold the event value; every other
        /// field keeps its default.
        /// </summary>
        private void M_WifiOpter_OnSignalQualityChanged(object sender, int e)
        {
            if (m_WifiApScoreChangedHandlerCallback != null && m_CurrentAPScoreMode==(int)PollingMode.EventTrigger)
            {
                LogDebug("WifiOperator", "OnCurrentApScoreChangedHandler");
                BssNetworkInfo info = new BssNetworkInfo();
                info.SignalStrength = e;
                info.Score = e;
                m_WifiApScoreChangedHandlerCallback.OnCurrentApScoreChangedHandler(info);
                LogInterface.LogResults("OnSignalQualityChanged", "score:"+e.ToString());
            }
        }

        #region Event For CallBackInterface
        /// <summary>
        /// Passes the operator's scan state to the registered handler. Any exception thrown by the
        /// handler is logged here and does not reach the operator's event.
        /// </summary>
        private void M_WifiOpter_OnScanCompeleted(object sender, int e)
        {
            try
            {
                if (this.m_WifiScanCompeletedHandlerCallback != null)
                {
                    LogInterface.LogResults("OnScanCompeleted", "state:"+e.ToString());
                    m_WifiScanCompeletedHandlerCallback.OnScanCompeleted(e);
                }
            }catch(Exception ex)
            {
                QUAVAREN.WMD.Logger.LogExcepion.Log(ex);
            }
        }
        /// <summary>
        /// Connect and ConnectV2 call this check. Operator methods that are called without it throw
        /// a NullReferenceException when the operator is null.
        /// </summary>
        private void CheckWifiOpt()
        {
            if (m_WifiOpter == null) throw new Exception("Wifi Operation Instance is NULL!");
        }
        #endregion
        /// <summary>
        /// Holds one ChannelScoreManager per interface GUID. Each list call clears it and fills it
        /// again, and the scoring pass reads it afterwards.
        /// </summary>
        ConcurrentDictionary<Guid, ChannelScoreManager> m_ChannelScoreManagerDic = new ConcurrentDictionary<Guid, ChannelScoreManager>();
        private WifiInfoService()
        {
            CommonService.Registry(this);
            bool canToStart = true;
            // AppSettings returns null for a missing key, and then canToStart stays true. If the
            // key has a value that bool.TryParse cannot read, such as "yes", canToStart is set to
            // false and background scoring is disabled.
            object tmp= ConfigurationManager.AppSettings["IsEnableBackgroundFunction"];
            if (tmp != null)
            {
                 bool.TryParse(tmp.ToString(), out canToStart);
            }
            if(canToStart)
            {
                // m_CurrentAPScoreManager stays null when the background function is disabled.
                // Stop tolerates that with ?. and the polling registration paths skip it the
                // same way.
                m_CurrentAPScoreManager = new CurrentAPScoreManager(this);
                // The polling manager reports score changes through this event. Its handler
                // forwards them to the registered callback.
                m_CurrentAPScoreManager.OnTriggerCurrrentScoreChangedHandler += M_CurrentAPScoreManager_OnTriggerCurrrentScoreChangedHandler;
            }
           
        }


        #region WifiOperator
        CurrentAPScoreManager m_CurrentAPScoreManager;
        /// <summary>
        /// Written by the second task in ScanNetworksAsync and read by both utilization
        /// calculations. It stays 0 until the first scan, and at 0 the local-traffic factor has no
        /// effect.
        /// </summary>
        double m_TotalSpeed=0;
        #region interface
        /// <summary>
        /// ScanNetworksAsync passes this value to CommonService.IsFeatureEnable to decide whether
        /// scanning is allowed.
        /// </summary>
        public int FeatureId
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Polling path. Unlike the signal-quality handler it does not check m_CurrentAPScoreMode
        /// and forwards the manager's BssNetworkInfo unchanged.
        /// </summary>
        private void M_CurrentAPScoreManager_OnTriggerCurrrentScoreChangedHandler(object sender, BssNetworkInfo e)
        {
            if (m_WifiApScoreChangedHandlerCallback != null)
            {
                LogDebug("WifiOperator", "OnCurrentApScoreChangedHandler");
                m_WifiApScoreChangedHandlerCallback.OnCurrentApScoreChangedHandler(e);
            }

        }

        /// <summary>
        /// Serialises the parameters to JSON and replaces a non-null Uky value with asterisks, so
        /// that value never reaches the log. A null Uky stays null. The result is single-line JSON.
        /// </summary>
        private static string ToLogText(ConnectParam param)
        {
            JObject obj = JObject.Parse(JsonConvert.SerializeObject(param));
            JProperty key = obj.Property("Uky");
            if (key != null && key.Value.Type != JTokenType.Null) key.Value = "******";
            return obj.ToString(Formatting.None);
        }

        /// <summary>
        /// Connects an interface to the requested network. It finds or creates a profile, then
        /// connects through the operator. If the connection fails, it deletes any profile it
        /// created itself. Failures are recorded under error code -4001 and give false.
        /// </summary>
        public Task<bool> Connect(ConnectParam bssinfo)
        {
            try
            {
                string tmp = ToLogText(bssinfo);
                LogInterface.LogArgs("Connect", tmp);
                CheckWifiOpt();
                bool ishasprofile = false;
                // An empty interface GUID is rejected before any profile work starts.
                if (bssinfo.InterfaceId == Guid.Empty) throw new Exception("InterfaceId is null!");
                // If listing the profiles fails, this is null. The profile-creation branch below
                // is then skipped, and the network is treated as already having a profile.
                List<string> profilenames = GetConnectedApList();
                string currssid = bssinfo.Ssid;
                string currbssid = bssinfo.BssId;
                LogDebug("WifiOperator", "Connect to_" + bssinfo.InterfaceId.ToString() + "_" + bssinfo.Ssid +"_"+bssinfo.BssId);
                #region Hidden Connect Process
                // An empty Ssid means a hidden network is wanted. The code looks for a stored
                // profile that belongs to a network with no SSID.
                if (string.IsNullOrEmpty(bssinfo.Ssid))
                {
                    LogDebug("WifiOperator", "Start Connect to Hidden APP Process");
                    List<WifiManager.AvailableNetworkPack> availablenetworks = m_WifiOpter.GetAvailableNetworkList();
                    if (availablenetworks == null) throw new Exception("there is no Available Networks!");
                    int maxsignal = 0;
                    WifiManager.AvailableNetworkPack maxsignalpack = null;
                    // Keeps the highest SignalQuality among entries that have an empty Ssid and a
                    // profile name. Because of >=, a tie goes to the later entry: qualities 40,
                    // 70, 70 pick the third. An entry with quality 0 still qualifies, since
                    // maxsignal starts at 0.
                    foreach (WifiManager.AvailableNetworkPack item in availablenetworks)
                    {
                        if (string.IsNullOrEmpty(item.Ssid) && !string.IsNullOrEmpty(item.ProfileName) && item.SignalQuality >= maxsignal)
                        {
                            maxsignal = item.SignalQuality;
                            maxsignalpack = item;
                        }
                    }
                    if (maxsignalpack == null) throw new Exception("there is no max signal and empty ssid ap ");
                    // The hidden network is reached through an existing profile, so a failed
                    // attempt never deletes it. The connect call uses the profile name and an
                    // empty BSSID.
                    ishasprofile = true;
                    currssid = maxsignalpack.ProfileName;
                    LogDebug("WifiOperator", "Find Hidden APP ProfileName :"+currssid);
                    currbssid = "";
                }
                #endregion
                else
                {
                    // A profile is created only when the list was read and does not already
                    // contain the requested SSID.
                    if (profilenames != null && !profilenames.Contains(bssinfo.Ssid))
                    {
                        ishasprofile = false;
                        #region Create Profile
                        // An auth algorithm of 0 is rejected before any profile is written.
                        if (bssinfo.Dot11AuthAlgorithm == 0) throw new Exception("AuthAlgorithm is unkown!");
                        bool createprofilestate = false;
                        // The credentials depend on the algorithm: open networks pass IsUserCert,
                        // PSK variants pass Uky, and 802.1X/WPA/RSNA pass either IsUserCert or
                        // UserName plus Uky. WPA2NONE, OWE, the IHV values and any value not
                        // listed leave createprofilestate false.
                        switch (bssinfo.Dot11AuthAlgorithm)
                        {
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_80211_OPEN:  //open
                                createprofilestate = m_WifiOpter.UpdateProfile(bssinfo.InterfaceId, bssinfo.Ssid, bssinfo.Dot11AuthAlgorithm, bssinfo.Dot11CipherAlgorithm, bssinfo.IsUserCert);
                                break;
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_RSNA_PSK:
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA_PSK:
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA2NONE_PSK:
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA2_PSK:
                                createprofilestate = m_WifiOpter.UpdateProfile(bssinfo.InterfaceId, bssinfo.Ssid, bssinfo.Dot11AuthAlgorithm, bssinfo.Dot11CipherAlgorithm, bssinfo.Uky);
                                break;
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_8021X:
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA:
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_RSNA:
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA2:
                                if (bssinfo.IsUserCert)
                                    createprofilestate = m_WifiOpter.UpdateProfile(bssinfo.InterfaceId, bssinfo.Ssid, bssinfo.Dot11AuthAlgorithm, bssinfo.Dot11CipherAlgorithm, bssinfo.IsUserCert);
                                else
                                    createprofilestate = m_WifiOpter.UpdateProfile(bssinfo.InterfaceId, bssinfo.Ssid, bssinfo.Dot11AuthAlgorithm, bssinfo.Dot11CipherAlgorithm, bssinfo.UserName, bssinfo.Uky);

                                break;
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA2NONE:
                                break;
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_OWE:
                                break;
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_IHV_START:
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_IHV_END: 
                                break;
                        }
                        // When no profile could be written, the method returns false without
                        // trying to connect.
                        if (!createprofilestate)
                        {
                            LogDebug("WifiOperator", "设置Profile文件失败！SSID:" + bssinfo.Ssid + " Bssid:" + bssinfo.BssId);
                            return Task.FromResult(false);
                        }
                        #endregion
                    }
                    else
                    {
                        ishasprofile = true;
                    }
                }
                LogDebug("WifiOperator", "Start Connect to:" + bssinfo.Ssid+" Bssid:"+bssinfo.BssId);
                // Blocks on .Result until the operator finishes connecting, so the Task this
                // method returns has already completed.
                bool state = m_WifiOpter.ConnnectAp(bssinfo.InterfaceId, currssid, (WifiManager.BssType)bssinfo.BssType, currbssid).Result;
                LogDebug("WifiOperator", "Ended Connect to:"+bssinfo.Ssid + " Bssid:" + bssinfo.BssId+" State:"+state.ToString());
                if (!state)
                {
                    // Only a profile created during this call is deleted. Profiles that existed
                    // before survive a failed attempt.
                    if (!ishasprofile)
                    {
                        LogDebug("WifiOperator", "DeleteProfile:"+bssinfo.Ssid + " Bssid:" + bssinfo.BssId);
                        m_WifiOpter.DeleteProfile(bssinfo.InterfaceId, currssid);
                    }
                }
                return Task.FromResult(state);
            }
            catch (Exception e)
            {
                // Errors are recorded under code -4001 and logged. The method then falls through
                // and returns false.
                CommonService.AddErrorMsg(-4001,e.Message+" "+e.InnerException);
                LogExcepion.Log(e);
            }
            return Task.FromResult(false);
        }

        /// <summary>
        /// Same flow as Connect, except that a hidden network uses m_MaxSignalProfileName from the
        /// last GetWifiListV2 call instead of searching the available networks here.
        /// </summary>
        public Task<bool> ConnectV2(ConnectParam bssinfo)
        {
            try
            {
                string tmp = ToLogText(bssinfo);
                LogInterface.LogArgs("Connect", tmp);
                CheckWifiOpt();
                bool ishasprofile = false;
                if (bssinfo.InterfaceId == Guid.Empty) throw new Exception("InterfaceId is null!");
                List<string> profilenames = GetConnectedApList();
                string currssid = bssinfo.Ssid;
                string currbssid = bssinfo.BssId;
                LogDebug("WifiOperator", "Connect to_" + bssinfo.InterfaceId.ToString() + "_" + bssinfo.Ssid + "_" + bssinfo.BssId);
                #region Hidden Connect Process
                if (string.IsNullOrEmpty(bssinfo.Ssid))
                {
                    LogDebug("WifiOperator", "Start Connect to Hidden APP Process");
                    // The network list is only checked for null here; choosing the hidden profile
                    // was done earlier by GetWifiListV2.
                    if (m_WifiOpter.GetAvailableNetworkList() == null) throw new Exception("there is no Available Networks!");
                    ishasprofile = true;
                    // If GetWifiListV2 has never run, this is null. If the last V2 listing found
                    // no hidden profile, it is empty. In both cases the operator is asked to
                    // connect with that value.
                    currssid = m_MaxSignalProfileName;
                    LogDebug("WifiOperator", "Find Hidden APP ProfileName :" + currssid);
                    currbssid = "";
                }
                #endregion
                else
                {
                    if (profilenames != null && !profilenames.Contains(bssinfo.Ssid))
                    {
                        ishasprofile = false;
                        #region Create Profile
                        if (bssinfo.Dot11AuthAlgorithm == 0) throw new Exception("AuthAlgorithm is unkown!");
                        bool createprofilestate = false;
                        switch (bssinfo.Dot11AuthAlgorithm)
                        {
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_80211_OPEN:  //open
                                createprofilestate = m_WifiOpter.UpdateProfile(bssinfo.InterfaceId, bssinfo.Ssid, bssinfo.Dot11AuthAlgorithm, bssinfo.Dot11CipherAlgorithm, bssinfo.IsUserCert);
                                break;
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_RSNA_PSK:
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA_PSK:
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA2NONE_PSK:
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA2_PSK:
                                createprofilestate = m_WifiOpter.UpdateProfile(bssinfo.InterfaceId, bssinfo.Ssid, bssinfo.Dot11AuthAlgorithm, bssinfo.Dot11CipherAlgorithm, bssinfo.Uky);
                                break;
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_8021X:
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA:
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_RSNA:
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA2:
                                if (bssinfo.IsUserCert)
                                    createprofilestate = m_WifiOpter.UpdateProfile(bssinfo.InterfaceId, bssinfo.Ssid, bssinfo.Dot11AuthAlgorithm, bssinfo.Dot11CipherAlgorithm, bssinfo.IsUserCert);
                                else
                                    createprofilestate = m_WifiOpter.UpdateProfile(bssinfo.InterfaceId, bssinfo.Ssid, bssinfo.Dot11AuthAlgorithm, bssinfo.Dot11CipherAlgorithm, bssinfo.UserName, bssinfo.Uky);

                                break;
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_WPA2NONE:
                                break;
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_OWE:
                                break;
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_IHV_START:
                            case (uint)Dot11AuthAlgorithm.DOT11_AUTH_ALGO_IHV_END:
                                break;
                        }
                        if (!createprofilestate)
                        {
                            LogDebug("WifiOperator", "设置Profile文件失败！SSID:" + bssinfo.Ssid + " Bssid:" + bssinfo.BssId);
                            return Task.FromResult(false);
                        }
                        #endregion
                    }
                    else
                    {
                        ishasprofile = true;
                    }
                }
                LogDebug("WifiOperator", "Start Connect to:" + bssinfo.Ssid + " Bssid:" + bssinfo.BssId);
                bool state = m_WifiOpter.ConnnectAp(bssinfo.InterfaceId, currssid, (WifiManager.BssType)bssinfo.BssType, currbssid).Result;
                LogDebug("WifiOperator", "Ended Connect to:" + bssinfo.Ssid + " Bssid:" + bssinfo.BssId + " State:" + state.ToString());
                if (!state)
                {
                    if (!ishasprofile)
                    {
                        LogDebug("WifiOperator", "DeleteProfile:" + bssinfo.Ssid + " Bssid:" + bssinfo.BssId);
                        m_WifiOpter.DeleteProfile(bssinfo.InterfaceId, currssid);
                    }
                }
                return Task.FromResult(state);
            }
            catch (Exception e)
            {
                CommonService.AddErrorMsg(-4001, e.Message+" "+e.InnerException);
                LogExcepion.Log(e);
            }
            return Task.FromResult(false);
        }

        /// <summary>
        /// Unlike the connect methods, this does not call CheckWifiOpt. With no operator, the
        /// resulting exception is caught, recorded under code -4002, and the method returns false.
        /// </summary>
        public bool DisConnect(Guid interfaceid)
        {
            try
            {
                LogInterface.LogArgs("DisConnect", interfaceid.ToString());
                return this.m_WifiOpter.DisConnectAp(interfaceid);
            }
            catch (Exception e)
            {
                CommonService.AddErrorMsg(-4002, e.Message+" "+e.InnerException);
                LogExcepion.Log(e);
            }
            return false;
        }

        /// <summary>
        /// Connect and ConnectV2 use these profile names to decide whether to create a profile.
        /// </summary>
        public List<string> GetConnectedApList()
        {
            try
            {
                // Copies the operator's enumeration into a new list. If this fails, the error is
                // recorded under code -2003 and null is returned.
                List<string> result = new List<string>(this.m_WifiOpter.EnumerateProfileNames());
                return result;
            }catch(Exception e)
            {
                LogExcepion.Log(e);
                CommonService.AddErrorMsg(-2003, e.Message+" "+e.InnerException);
                return null;
            }
            
        }

        /// <summary>
        /// Returns the all-zero MAC text when the operator reports nothing or throws, so callers
        /// never receive null or an empty string.
        /// </summary>
        public string GetCurrentBssId()
        {
            try
            {
                string bssid = this.m_WifiOpter.GetCurrentBSSID();
                if (string.IsNullOrEmpty(bssid)) return "00:00:00:00:00:00";
                return bssid;
            }
            catch (Exception ex)
            {
                LogExcepion.Log(ex);
                return "00:00:00:00:00:00";
            }
        }

        /// <summary>
        /// Re-entry flag for GetWifiListAuto. A call that arrives while a list is being built gets
        /// null at once instead of waiting on the lock in GetWifiList.
        /// </summary>
        bool m_IsGettingWifiList = false;
        public List<BssNetworkInfo> GetWifiListAuto()
        {
            try
            {
                // Returns null without scanning when a previous GetWifiListAuto call is still
                // running.
                if (m_IsGettingWifiList) return null;
                m_IsGettingWifiList = true;
                try
                {
                    return GetWifiList();
                }
                catch(Exception ex)
                {
                    // Rethrowing lets the finally block clear the flag first. The outer catch then
                    // logs the exception and returns null.
                    throw ex;
                }
                finally
                {
                    m_IsGettingWifiList = false;
                }
            }
            catch(Exception ex)
            {
                LogExcepion.Log(ex);
                return null;
            }
        }

        static object _GetWifiInfoLockObj = new object();
        /// <summary>
        /// Turns the operator's group data into scored BssNetworkInfo entries. The first pass
        /// converts each BSS and feeds it to its interface's ChannelScoreManager. The second pass
        /// scores every entry against the fully fed manager.
        /// </summary>
        public List<BssNetworkInfo> GetWifiList()
        {
            // Shared with GetWifiListV2, so the two never clear and refill
            // m_ChannelScoreManagerDic or ChannelManager at the same time.
            lock(_GetWifiInfoLockObj)
            {
                Dictionary<Guid, List<BssNetworkInfo>> _dicNetworkinfos = new Dictionary<Guid, List<BssNetworkInfo>>();
                try
                {
                    LogDebug("WifiOperator", "Start Get WifiInfo List\n");
                    // Clears the shared channel data and every per-interface manager, so earlier
                    // scans do not affect the scores computed now.
                    ChannelManager.Clear();
                    foreach (KeyValuePair<Guid, ChannelScoreManager> item in m_ChannelScoreManagerDic)
                    {
                        if (item.Value != null)
                            item.Value.ClearResult();
                    }
                    m_ChannelScoreManagerDic.Clear();
                    LogDebug("WifiOperator", "Clear Result\n");
                    IEnumerable<WifiManager.InterfaceConnectionInfo> connections = this.m_WifiOpter.EnumerateInterfaceConnections();
                    // With no connection data the method returns an empty list, but with no group
                    // data it returns null. Callers may see either.
                    if (connections == null) return new List<BssNetworkInfo>();
                    List<WifiManager.InterfaceConnectionInfo> connectionlist = new List<WifiManager.InterfaceConnectionInfo>(connections);
                    LogDebug("WifiOperator", "Get InterfaceConnectionInfos,Count:" + connectionlist.Count.ToString()+"\n");
                    Dictionary<string, WifiManager.AvailableNetworkGroupPack> wifiGroupInfo = this.m_WifiOpter.GetWifiGroupInfo();
                    if (wifiGroupInfo == null ||wifiGroupInfo.Count==0)
                    {
                        LogDebug("WifiOperator", "wifiGroupInfo is null");
                        return null;
                    }
                    LogDebug("WifiOperator", "Get Wifi List,Count:" + wifiGroupInfo.Count.ToString()+"\n");
                    foreach (WifiManager.AvailableNetworkGroupPack value in wifiGroupInfo.Values)
                    {
                        foreach (WifiManager.BssNetworkPack bssNetwork in value.BssNetworks)
                        {
                            BssNetworkInfo info = new BssNetworkInfo();
                            string ssid = string.IsNullOrEmpty(bssNetwork.Ssid) ? "" : bssNetwork.Ssid.ToString();
                            info.Ssid = ssid;
                            // The cast requires each group value to be an AvailableNetworkPack.
                            // Otherwise an InvalidCastException ends the loop, and the catch below
                            // keeps whatever was already collected.
                            if (!string.IsNullOrEmpty(((WifiManager.AvailableNetworkPack)value).ProfileName))
                            {
                                info.IsHasProfile = true;
                            }
                            info.ProfileName = ((WifiManager.AvailableNetworkPack)value).ProfileName;
                            info.InterfaceId = bssNetwork.Interface.Id;
                            info.ChannelId = bssNetwork.Channel;
                            info.LinkQuality = bssNetwork.LinkQuality;
                            info.SignalStrength = bssNetwork.SignalStrength;
                            info.Protocol = ManagerWifi.ParsePotocol(bssNetwork.PHYType);
                            info.Band = bssNetwork.Band;
                            info.BssId = bssNetwork.Bssid.ToString();

                            int tmpbandwidth = WifiManager.Wireless.ManagerWifi.GetBandWidth(bssNetwork.TypeN);
                            info.Bandwidth = tmpbandwidth;


                            info.BssType = (int)bssNetwork.BssType;
                            info.Dot11AuthAlgorithm = ((WifiManager.AvailableNetworkPack)value).AuthenticationAlgorithm;
                            info.Dot11CipherAlgorithm = ((WifiManager.AvailableNetworkPack)value).CipherAlgorithm;
                            float tmpUtilization = -1;
                            float tmpFactor = 0;
                            if (bssNetwork.TypeN != null)
                            {
                                info.IsAbove = !bssNetwork.TypeN.SecondaryChannelLower;
                                // Matches the connection by interface description. Only the BSS
                                // that the interface is currently connected to gets a
                                // local-traffic factor; every other BSS keeps a factor of 0.
                                WifiManager.InterfaceConnectionInfo tmpconnectionInfo = connectionlist.Find(p => p.Description == bssNetwork.Interface.Description);
                                if (tmpconnectionInfo != null && tmpconnectionInfo.BSSID == info.BssId)
                                {
                                    string tmpstr = "";
                                    tmpstr = "Interface Name:" + bssNetwork.Interface.Description + " Start Calculate Speed!";
                                    LogDebug("WifiOperator", tmpstr + "\n");
                                    double total = this.m_TotalSpeed;
                                    if (tmpconnectionInfo != null)
                                    {
                                        tmpstr = "Interface Name:" + bssNetwork.Interface.Description;
                                        tmpstr += "Current Speed--Total:" + total.ToString();
                                    }
                                    // The measured speed is divided by 70% of the combined link
                                    // rates. Example: total 7 with TxRate + RxRate = 100 gives 7 /
                                    // (100 × 0.7) = 0.1.
                                    tmpFactor = (float)total / ((float)(tmpconnectionInfo.TxRate + tmpconnectionInfo.RxRate) * 0.7f);
                                    tmpstr += "Minus local Util: " + tmpFactor.ToString();
                                    LogDebug("WifiOperator", tmpstr + "\n");
                                }
                                if (bssNetwork.TypeN.ChannelUtilization > 0)
                                {
                                    // Converts the 0–255 channel utilization to a fraction and
                                    // subtracts this device's own traffic share. Example: 128 /
                                    // 255 ≈ 0.502, minus 0.1, gives ≈ 0.402. Negative results are
                                    // clamped to 0. The value stays -1 when the BSS reports no
                                    // utilization or has no TypeN data.
                                    tmpUtilization = (float)(bssNetwork.TypeN.ChannelUtilization / 255.0) - tmpFactor;
                                    if (tmpUtilization < 0) tmpUtilization = 0;
                                }
                            }
                            else
                            {
                                LogDebug("WifiOperator", info.Ssid+"-----TypeN Setting is NULL--\n");
                            }
                            info.Utilization = tmpUtilization;
                            info.Noise = 0;
                           
                            // Every entry must be fed into its interface's manager before the
                            // scoring pass below. The manager is created on first use for each
                            // interface.
                            if (m_ChannelScoreManagerDic.ContainsKey(info.InterfaceId))
                            {
                                m_ChannelScoreManagerDic[info.InterfaceId].Calculate(info);

                            }
                            else
                            {
                                ChannelScoreManager tmpchannelScoreManager = new ChannelScoreManager(info.InterfaceId);
                                tmpchannelScoreManager.Calculate(info);
                                m_ChannelScoreManagerDic.TryAdd(info.InterfaceId, tmpchannelScoreManager);
                            }

                            // Groups entries by interface. Only the first group is returned at the
                            // end.
                            if (_dicNetworkinfos.ContainsKey(info.InterfaceId))
                            {
                                _dicNetworkinfos[info.InterfaceId].Add(info);
                            }
                            else
                            {
                                List<BssNetworkInfo> subinfos = new List<BssNetworkInfo>();
                                subinfos.Add(info);
                                _dicNetworkinfos.Add(info.InterfaceId, subinfos);
                            }
                        }
                    }

                    // Second pass: each entry is scored against the channel data gathered from all
                    // entries on its interface, and the manager's channel scores are written to
                    // the WifiInfo log.
                    foreach (KeyValuePair<Guid, List<BssNetworkInfo>> item in _dicNetworkinfos)
                    {
                        if (m_ChannelScoreManagerDic.ContainsKey(item.Key))
                        {
                            ChannelScoreManager tmpchannelScoreManager = m_ChannelScoreManagerDic[item.Key];
                            foreach (BssNetworkInfo result in item.Value)
                            {
                                APCalculatorResult tmpresult;
                                result.Score = ScoreManager.GetApScore(tmpchannelScoreManager, result, out tmpresult);
                                result.CalulateResult = tmpresult;
                            }
                            tmpchannelScoreManager.PrintChannelScores((logstr) =>
                            {
                                LogSpecail.Log(logstr, SpecailFunctions.WifiInfo);
                            });
                        }
                    }
                }
                catch (Exception error)
                {
                    CommonService.AddErrorMsg(-2002, error.Message + " " + error.InnerException);
                    LogDebug("Exception", "GetWifiList:" + error.Message);
                }
                if (_dicNetworkinfos.Count == 0)
                {
                    return new List<BssNetworkInfo>();
                }
                // Returns and logs only the first list taken from _dicNetworkinfos.Values; other
                // interfaces' entries are dropped.
                List<List<BssNetworkInfo>> _listNetwokInfos = new List<List<BssNetworkInfo>>(_dicNetworkinfos.Values);
                string temp = JsonConvert.SerializeObject(_listNetwokInfos[0]);
                LogInterface.LogResults("GetWifiList", temp);
                return _listNetwokInfos[0];
            }
        }

        static object _lockobj = new object();

        /// <summary>
        /// Profile name of the strongest hidden network found by the last GetWifiListV2 call.
        /// ConnectV2 and GetBssNetworkInfo read it.
        /// </summary>
        string m_MaxSignalProfileName;
        /// <summary>
        /// Builds the same scored list as GetWifiList, but from a JSON array of WifiInfo snapshots
        /// instead of the operator's live data. Only the first interface in the array is used.
        /// </summary>
        public List<BssNetworkInfo> GetWifiListV2( string rawwifiInfo)
        {

            try
            {
                if (m_WifiOpter == null) throw new Exception("Wifi Operation Instance is NULL!");
                if (string.IsNullOrEmpty(rawwifiInfo)) throw new Exception("rawwifiInfo is empty!");
                // Bad JSON, a missing interface, or a GUID that cannot be parsed throws. The outer
                // catch records it under code -2002 and returns null.
                WifiInfo[] tmpInterfaces = JsonConvert.DeserializeObject<WifiInfo[]>(rawwifiInfo);
                WifiInfoModel wifiInfos = new WifiInfoModel();
                wifiInfos.Interfaces = tmpInterfaces;
                if (wifiInfos == null || wifiInfos.Interfaces == null || wifiInfos.Interfaces.Length == 0) throw new Exception("WifiInfoModel is NULL or Interfaces is NULL!");
                WifiInfo wifiInfo = wifiInfos.Interfaces[0];
                LogDebug("WifiOperator", "convert wifiInfo.InterfaceGuid:"+ wifiInfo.InterfaceGuid);
                Guid tmpinterfaceid = Guid.Parse(wifiInfo.InterfaceGuid);

                // Same lock as GetWifiList, protecting the shared channel data and
                // m_MaxSignalProfileName while they are rebuilt.
                lock (_GetWifiInfoLockObj)
                {
                    Dictionary<Guid, List<BssNetworkInfo>> _dicNetworkinfos = new Dictionary<Guid, List<BssNetworkInfo>>();
                    try
                    {
                        LogDebug("WifiOperator", "Start Get WifiInfo List\n");
                        ChannelManager.Clear();

                        foreach (KeyValuePair<Guid, ChannelScoreManager> item in m_ChannelScoreManagerDic)
                        {
                            if (item.Value != null)
                                item.Value.ClearResult();
                        }
                        m_ChannelScoreManagerDic.Clear();


                        LogDebug("WifiOperator", "Clear Result\n");
                        bool ishiddenapn = false;
                        int maxsignal = 0;
                        Availablenetwork maxavalible = null;

                        // Reset on every call, so a hidden profile from an earlier snapshot is
                        // never reused.
                        m_MaxSignalProfileName = string.Empty;

                        // Hidden-network handling turns on only when the snapshot has at least one
                        // hidden BSS entry.
                        if (wifiInfo.HiddenBssEntries != null && wifiInfo.HiddenBssEntries.Length != 0)
                        {
                            ishiddenapn = true;
                        }

                        // If the snapshot has no AvailableNetworks, this throws. The inner catch
                        // records it, and the method returns an empty list.
                        foreach (Availablenetwork value in wifiInfo.AvailableNetworks)
                        {

                            // Same rule as Connect: the strongest entry that has no SSID but has a
                            // profile name wins, and ties go to the later one.
                            if (ishiddenapn && string.IsNullOrEmpty(value.ssid) && !string.IsNullOrEmpty(value.strProfileName) && value.wlanSignalQuality >= maxsignal)
                            {
                                maxsignal = value.wlanSignalQuality;
                                maxavalible = value;
                            }
                            if (value.bssEntries != null && value.bssEntries.Length != 0)
                            {
                                foreach (Bssentry bssNetwork in value.bssEntries)
                                {
                                    GetBssNetworkInfo(wifiInfo, tmpinterfaceid, _dicNetworkinfos, value, bssNetwork);
                                }
                            }
                        }
                        // The profile name has to be set before the loop below, because
                        // GetBssNetworkInfo copies it into each hidden entry.
                        if (ishiddenapn)
                        {
                            if (maxavalible!=null)
                            {
                                m_MaxSignalProfileName = maxavalible.strProfileName;
                                LogDebug("WifiOperator", "Find max hiddren APP ProfileName is " + m_MaxSignalProfileName);
                            }
                            foreach (Bssentry bssNetwork in wifiInfo.HiddenBssEntries)
                            {
                                // A null network marks the entry as hidden. GetBssNetworkInfo then
                                // leaves Ssid empty and takes its profile from
                                // m_MaxSignalProfileName.
                                GetBssNetworkInfo(wifiInfo, tmpinterfaceid, _dicNetworkinfos, null, bssNetwork);
                            }
                        }
                        // Scoring pass, the same as in GetWifiList, run after all visible and
                        // hidden entries have been fed.
                        foreach (KeyValuePair<Guid, List<BssNetworkInfo>> item in _dicNetworkinfos)
                        {
                            if (m_ChannelScoreManagerDic.ContainsKey(item.Key))
                            {
                                ChannelScoreManager tmpchannelScoreManager = m_ChannelScoreManagerDic[item.Key];
                                foreach (BssNetworkInfo result in item.Value)
                                {
                                    APCalculatorResult tmpresult;
                                    result.Score = ScoreManager.GetApScore(tmpchannelScoreManager, result, out tmpresult);
                                    result.CalulateResult = tmpresult;
                                }
                                tmpchannelScoreManager.PrintChannelScores((logstr) =>
                                {
                                    LogSpecail.Log(logstr, SpecailFunctions.WifiInfo);
                                });
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        CommonService.AddErrorMsg(-2002,error.Message+" "+error.InnerException);
                        LogDebug("Exception", "GetWifiList:" + error.Message);
                    }
                    // An empty list means either no entries or a failure before the first entry.
                    // Null comes only from the outer catch.
                    if (_dicNetworkinfos.Count == 0)
                    {
                        return new List<BssNetworkInfo>();
                    }
                    List<List<BssNetworkInfo>> _listNetwokInfos = new List<List<BssNetworkInfo>>(_dicNetworkinfos.Values);
                    string temp = JsonConvert.SerializeObject(_listNetwokInfos[0]);
                    LogInterface.LogResults("GetWifiList", temp);
                    return _listNetwokInfos[0];
                }
            }
            catch (Exception error)
            {
                CommonService.AddErrorMsg(-2002, error.Message + " " + error.InnerException);
                LogDebug("Exception", "GetWifiList:" + error.Message);
            }
            return null;
        }

        
        /// <summary>
        /// Converts a Bss entry into an Ap entry and adds it to the Ap list
        /// </summary>
        /// <param name="value">Ap Network Info</param>
        /// <param name="bssNetwork">Ap Bssntry Info</param>
        /// <param name="_dicNetworkinfos">Ap list</param>
        void GetBssNetworkInfo(WifiInfo wifiInfo, Guid interfaceid, Dictionary<Guid, List<BssNetworkInfo>> _dicNetworkinfos, Availablenetwork value, Bssentry bssNetwork)
        {
            // Works with the shared m_ChannelScoreManagerDic and m_MaxSignalProfileName, so
            // callers hold _GetWifiInfoLockObj.
            BssNetworkInfo info = new BssNetworkInfo();
            // When InterfaceState is 1, ConnectionInfo is read, and an entry is marked connected
            // if its MAC matches the connection's MAC.
            if (wifiInfo.InterfaceState == 1)
            {
                if (wifiInfo.ConnectionInfo.ucDot11MacAddress == bssNetwork.ucDot11MacAddress)
                {
                    info.IsConnected = true;
                }
            }
            if (value != null)
            {
                info.Ssid = string.IsNullOrEmpty(value.ssid) ? "" : value.ssid.ToString();

                if (!string.IsNullOrEmpty(value.strProfileName))
                {
                    info.IsHasProfile = true;
                    info.ProfileName = value.strProfileName;
                }
                else
                {
                    info.ProfileName = "";
                }
     
             }
            else
            {
                info.Ssid = "";
                if (!string.IsNullOrEmpty(m_MaxSignalProfileName))
                {
                    info.IsHasProfile = true;
                    info.ProfileName = m_MaxSignalProfileName;
                }
                else
                {
                    info.IsHasProfile = false;
                    info.ProfileName = "";
                }
            }
            info.InterfaceId = interfaceid;
            WifiManager.WlanChannelNumber tmpchannel = 0;
            float tmpband = 0;
            // The band and channel are worked out from the centre frequency. The bool result is
            // ignored, so ChannelId and Band get whatever the call writes to its out parameters.
            WifiManager.NativeWifi.TryDetectBandChannel(bssNetwork.ulChCenterFrequency, out tmpband, out tmpchannel);
            info.ChannelId = (int)tmpchannel;

            info.LinkQuality = bssNetwork.uLinkQuality;
            info.SignalStrength = bssNetwork.lRssi;
            info.Protocol = WifiManager.Wireless.ManagerWifi.ParsePotocol(bssNetwork.dot11BssPhyType);
            info.Band = tmpband;
            info.BssId = bssNetwork.ucDot11MacAddress.ToString();

            // The information elements arrive as Base64 text. Invalid or null text throws here,
            // and GetWifiListV2's inner catch then stops adding entries.
            byte[] tmpinfoBuf = System.Convert.FromBase64String(bssNetwork.informationElements);
            TypeNSettings tmp = WifiManager.NativeWifi.ParseTypeN(bssNetwork.dot11BssPhyType, tmpinfoBuf);
            int tmpbandwidth = WifiManager.Wireless.ManagerWifi.GetBandWidth(tmp);
            info.Bandwidth = tmpbandwidth;


            info.BssType = (int)bssNetwork.dot11BssType;
            // Only visible networks carry auth and cipher algorithms; hidden entries keep the
            // defaults.
            if (value != null)
            {
                info.Dot11AuthAlgorithm = (uint)value.dot11DefaultAuthAlgorithm;
                info.Dot11CipherAlgorithm = (uint)value.dot11DefaultCipherAlgorithm;
            }
            float tmpUtilization = -1f;
            float tmpFactor = 0f;
            // Needs both TypeN data and connection info. Unlike GetWifiList, the local-traffic
            // factor is applied to every BSS in the snapshot, not just the connected one.
            if (tmp != null && wifiInfo.ConnectionInfo!=null)
            {
                info.IsAbove = !tmp.SecondaryChannelLower;

                // Same formula as GetWifiList. If both rates are 0, the float division gives
                // infinity, and when utilization is reported the clamp below turns the result into
                // 0.
                tmpFactor = (float)m_TotalSpeed / ((wifiInfo.ConnectionInfo.ulTxRate + wifiInfo.ConnectionInfo.ulRxRate) * 0.7f);
                if (tmp.ChannelUtilization > 0)
                {
                    tmpUtilization = (float)(tmp.ChannelUtilization / 255.0) - tmpFactor;
                    if (tmpUtilization < 0) tmpUtilization = 0;
                }
            }
            else
            {
                LogDebug("WifiOperator", info.Ssid + "-----TypeN Setting is NULL--\n");
            }
            info.Utilization = tmpUtilization;
            info.Noise = 0;
            // Feeds the per-interface manager as the entries arrive, so GetWifiListV2's scoring
            // pass sees every entry.
            if (m_ChannelScoreManagerDic.ContainsKey(info.InterfaceId))
            {
                m_ChannelScoreManagerDic[info.InterfaceId].Calculate(info);
            }
            else
            {
                ChannelScoreManager tmpchannelScoreManager = new ChannelScoreManager(info.InterfaceId);
                tmpchannelScoreManager.Calculate(info);
                m_ChannelScoreManagerDic.TryAdd(info.InterfaceId, tmpchannelScoreManager);
            }

            if (_dicNetworkinfos.ContainsKey(info.InterfaceId))
            {
                _dicNetworkinfos[info.InterfaceId].Add(info);
            }
            else
            {
                List<BssNetworkInfo> subinfos = new List<BssNetworkInfo>();
                subinfos.Add(info);
                _dicNetworkinfos.Add(info.InterfaceId, subinfos);
            }
        }

        #endregion
        #region PrivateMethod


        /// <summary>
        /// Starts the network monitor that ScanNetworksAsync reads for speed. Failures are recorded
        /// under code -1001 and only logged.
        /// </summary>
        public void InitWifi()
        {
            try
            {
                NetworkMonitor.InitMonitor(null);
            }
            catch(Exception e)
            {
                CommonService.AddErrorMsg(-1001, e.Message + " " + e.InnerException);
                LogDebug("Exception", "InitWifi:" + e.Message);
            }
        }

        /// <summary>
        /// Returns -1 when the feature is disabled or either task fails, and 0 once both have
        /// finished. Results from the operator's scan still arrive through the scan-completion
        /// event.
        /// </summary>
        public int ScanNetworksAsync(TimeSpan timeout)
        {
            try
            {
                if (!CommonService.IsFeatureEnable(FeatureId))
                {
                    CommonService.AddErrorMsg(-3001,"Wlan Scan Function Is Disabled!");
                    return -1;
                }
                // The scan request and the speed measurement run at the same time. WaitAll blocks
                // until both finish and wraps any task exception in an AggregateException, which
                // the catch records under code -3001.
                Task t1 = new Task(() => {
                    LogDebug("WifiOperator", "Do ScanNetworksAsync In WifiInfoService");
                    this.m_WifiOpter.ScanNetworksAsync(timeout);
                });
                t1.Start();
                Task t2 = new Task(() =>
                {
                    // Updates the speed that the next list call uses for the utilization factor.
                    m_TotalSpeed = NetworkMonitor.CaculateSpeed("");
                });
                t2.Start();
                Task.WaitAll(t1, t2);
                return 0;
            }catch(Exception ex)
            {
                CommonService.AddErrorMsg(-3001, ex.Message + " " + ex.InnerException);
                return -1;
            }
            
        }

        /// <summary>
        /// Recreates the operator only if Stop cleared it or the first setup never assigned it.
        /// </summary>
        public void Start()
        {
            LogDebug("WifiOperator", " WifiInfoService  Start");
            this.InitWifiOperator();
        }

        /// <summary>
        /// Stops polling before releasing the operator. If the operator is already null, UnInit
        /// throws. After Stop, a call to Start is needed before operator-based methods work again.
        /// </summary>
        public void Stop()
        {
            LogDebug("WifiOperator", " WifiInfoService  Stop");
            m_CurrentAPScoreManager?.Stop();
            m_WifiOpter.UnInit();
            m_WifiOpter = null;
        }

        /// <summary>
        /// Records the mode chosen by the last registration, so unregistering undoes the matching
        /// path.
        /// </summary>
        int m_CurrentAPScoreMode;


        private IWifiCurrentApScoreHandler m_WifiApScoreChangedHandlerCallback;
        /// <summary>
        /// A single handler is kept, and a new registration replaces it. An interval of -1 selects
        /// the operator's signal-quality event; any other value starts polling at that interval,
        /// which does nothing when background scoring is disabled.
        /// </summary>
        public void RegistryCurrentApScoreChanged(int interval, IWifiCurrentApScoreHandler handler)
        {
            LogDebug("WifiOperator", " RegistryCurrentApScoreChanged Interval" + interval.ToString());
            this.m_WifiApScoreChangedHandlerCallback = handler;
            if(interval== -1)
            {
                m_CurrentAPScoreMode = (int)PollingMode.EventTrigger;
                m_WifiOpter.OnSignalQualityChanged += M_WifiOpter_OnSignalQualityChanged;
            }
            else
            {
                m_CurrentAPScoreMode= (int)PollingMode.Polling;
                m_CurrentAPScoreManager?.Start(interval);
            }
        }

        /// <summary>
        /// Clears the handler first, then stops polling or unsubscribes from the event, depending
        /// on the mode recorded at registration.
        /// </summary>
        public void UnRegistryCurrentApScoreChanged()
        {
            LogDebug("WifiOperator", " UnRegistryCurrentApScoreChanged");
            this.m_WifiApScoreChangedHandlerCallback = null;
            if(m_CurrentAPScoreMode== (int)PollingMode.Polling) m_CurrentAPScoreManager?.Stop();
            else m_WifiOpter.OnSignalQualityChanged -= M_WifiOpter_OnSignalQualityChanged;
        }

        /// <summary>
        /// Single callback that M_WifiOpter_OnScanCompeleted invokes. Registering a new handler
        /// replaces it, and unregistering sets it to null.
        /// </summary>
        private IWifiScanCompeletedHandler m_WifiScanCompeletedHandlerCallback = null;
        public void RegistryScanCompeleted(IWifiScanCompeletedHandler handler)
        {
            LogDebug("WifiOperator", " RegistryScanCompeleted");
            this.m_WifiScanCompeletedHandlerCallback = handler;
        }
        public void UnRegistryScanCompeleted()
        {
            LogDebug("WifiOperator", " UnRegistryScanCompeleted");
            this.m_WifiScanCompeletedHandlerCallback = null;
        }
        #endregion

        #endregion
    }
}
