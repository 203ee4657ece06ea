/*
 * Decides once per process whether the addin's keep-alive is tracked per feature, then requests or
 * cancels keep-alive as features are switched on and off. The private constructor runs on first
 * use of Instance and classifies the machine. On a gaming-tagged or desktop-enclosure machine,
 * Init requests keep-alive once and per-feature requests are ignored. On other machines,
 * StatusChangeEffectOnAddin keeps the static AliveFeatureStatusMap and AddinStatus in step: it
 * requests keep-alive on the first ON and cancels it when the last feature goes OFF. The map and
 * the status are public statics, so every caller shares one state.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.DeviceInformation;
using System.Collections.Generic;
using System.Linq;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartDisplayAddin.AddinStatusMgrHandlers
{
public class AddinStatusMgr
{
    public static AddinStatusMgr _instance = null;
    private static readonly object _lock = new object();

    /// <summary>
    /// Keys come from FeatureCodeToString, so a feature counts once however many ON requests it
    /// sends. Keep-alive stays held while this map has entries.
    /// </summary>
    public static Dictionary<string, AddinRequest> AliveFeatureStatusMap = new Dictionary<string, AddinRequest>();
    /// <summary>
    /// Only StatusChangeEffectOnAddin changes this value; the keep-alive requested by Init leaves
    /// it at NotAlive.
    /// </summary>
    public static AddinStatus AddinStatus = AddinStatus.NotAlive;

    /// <summary>
    /// True only when the machine is neither gaming-tagged nor a desktop. It is set once in the
    /// constructor and decides which keep-alive path Init and StatusChangeEffectOnAddin take.
    /// </summary>
    private static bool _isNotGamingOrDeskTop = false;
    public static AddinStatusMgr Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    _instance = new AddinStatusMgr();
                }
            }
            return _instance;
        }
    }

    private AddinStatusMgr() {
        // A gaming tag settles the case by itself; the SMBIOS enclosure type is read only when the
        // tag is absent.
        bool _isGamingMachine = Device.Tag.DeviceTags.ContainsKey("System.Profile.Gaming");
        if (_isGamingMachine == true) {
            _isNotGamingOrDeskTop = false;
            LogUtil.Logger.Info("Current is Gaming Machine, Not include in AddinKeepAlive management");
        }
        else {
            var sInfo = Device.Smbios;
            // The value is lowercased so the compare with "desktop" ignores case.
            var enclosureType = sInfo.EvritraEnclosureType.ToString().ToLower();
            if (enclosureType == "desktop")
            {
                _isNotGamingOrDeskTop = false;
                LogUtil.Logger.Info("Current is desktop, Not include in AddinKeepAlive management");
            }
            else
            {
                _isNotGamingOrDeskTop = true;
                LogUtil.Logger.Info("Current enclosureType is not Gaming, and is not desktop, so Manage AddinKeepAlive");
            }
        }
    }

    /// <summary>
    /// On gaming and desktop machines this requests keep-alive unconditionally, because those
    /// machines never use the per-feature path. On other machines it does nothing, and keep-alive
    /// waits for the first ON request.
    /// </summary>
    public void Init()
    {
        if (_isNotGamingOrDeskTop == false)
        {
        LogUtil.Logger.Info("Request Addin Alive for Lighting in gaming and desktop");
        RequestDisplayAddinAlive();
        }
    }

    /// <summary>
    /// Per-feature reference counting through the map. Example: Wireless ON stores Wireless,
    /// requests keep-alive and sets Alive. SuperResolution ON only adds its entry. Wireless OFF
    /// leaves one entry, so the addin stays Alive. SuperResolution OFF empties the map, which
    /// cancels keep-alive and sets NotAlive.
    /// </summary>
    public void StatusChangeEffectOnAddin(FeatureCode feature, AddinRequest request)
    {
        LogUtil.Logger.Info(string.Format("StatusChangeEffectOnAddin! Feature: {0}, AddinRequest: {1},  CurrentStatus: {2}", FeatureCodeToString(feature), request, AddinStatus));
        if (_isNotGamingOrDeskTop == false)
        {
            LogUtil.Logger.Info(string.Format("is Gaming or desktop, return"));
        }
        else if(request != AddinRequest.ON && request != AddinRequest.OFF)
        {
            LogUtil.Logger.Error("request error!");
        }
        else
        {
            // The two status checks run one after the other, but only one can match, because the
            // first does not change AddinStatus. A repeated ON for the same feature overwrites its
            // entry instead of adding a second one.
            if (request == AddinRequest.ON)
        {
            // alreay alive, AddinStatus is Alive, Response off
            if (AddinStatus == AddinStatus.Alive)
            {
                AliveFeatureStatusMap[FeatureCodeToString(feature)] = request;
                    LogUtil.Logger.Info("Current is alive, need not requestalive again");
                }
            // not alive, AddinStatus NotAlive, Response on
            if (AddinStatus == AddinStatus.NotAlive)
            {
                AliveFeatureStatusMap[FeatureCodeToString(feature)] = request;
                RequestDisplayAddinAlive();
                AddinStatus = AddinStatus.Alive;
            }
        }
        // An OFF while NotAlive only logs. An OFF for a feature that is not in the map still runs
        // the empty-map check.
        if (request == AddinRequest.OFF)
        {
            // not alive, AddinStatus is NotAlive, Response OFF
            if (AddinStatus == AddinStatus.NotAlive)
            {
                LogUtil.Logger.Info("Current is not alive, but also set off, Do not do anything");
            }
            // already alive, AddinStatus is Alive,Response OFF, need to check if all off, in case close all
            if (AddinStatus == AddinStatus.Alive)
            {
                if (AliveFeatureStatusMap.ContainsKey(FeatureCodeToString(feature)))
                {
                    AliveFeatureStatusMap.Remove(FeatureCodeToString(feature));
                }
                // Keep-alive is cancelled only when no feature remains ON.
                if (AliveFeatureStatusMap.Count()==0)
                {
                    CancelDisplayAddinAlive();
                    AddinStatus = AddinStatus.NotAlive;
                }
            }
        }
            OutputCurrentFeatureAliveStatus();
        }
    }

    /// <summary>
    /// Setup is called before every request and cancel, so neither call depends on an earlier one
    /// having configured the environment.
    /// </summary>
    private void RequestDisplayAddinAlive()
    {
        AddinEnvironment.Setup("SmartDisplayAddin");
        AddinEnvironment.RequestKeepAlive();
        LogUtil.Logger.Info("Has Request Alive");
    }

    private void CancelDisplayAddinAlive()
    {
        AddinEnvironment.Setup("SmartDisplayAddin");
        AddinEnvironment.CancelKeepAlive();
        LogUtil.Logger.Info("Has Cancle Alive");
    }

    /// <summary>
    /// An unrecognized code logs an error and maps to an empty string, so all such codes share the
    /// single "" key in the map.
    /// </summary>
    private string FeatureCodeToString(FeatureCode featureCode)
    {
        if (featureCode == FeatureCode.Wireless)
        {
            return "Wireless";
        }
        else if (featureCode == FeatureCode.SuperResolution)
        {
            return "SuperResolution";
        }
        else if (featureCode == FeatureCode.OverClock)
        {
            return "OverClock";
        }
        else if (featureCode == FeatureCode.WirelessSwitch)
        {
            return "WirelessSwitch";
        }
        else if (featureCode == FeatureCode.WirelessBoost)
        {
            return "WirelessBoost";
        }
        else if (featureCode == FeatureCode.TrafficShaper)
        {
            return "TrafficShaper";
        }
        else
        {
            LogUtil.Logger.Error("Undefined feature!");
            return string.Empty;
        }
    }

    /// <summary>
    /// Logs one line per feature still in the map, for example "===&gt; Wireless: ON"; an empty map
    /// logs nothing.
    /// </summary>
    public void OutputCurrentFeatureAliveStatus()
    {
        foreach (KeyValuePair<string, AddinRequest> pair in AliveFeatureStatusMap)
        {
            LogUtil.Logger.Info(string.Format("===> {0}: {1}", pair.Key, pair.Value));
        }
    }
}
}
