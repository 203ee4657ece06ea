/*
 * Serves as the single process-wide entry point for zero-touch settings, holding one
 * HumanPresenceDetectionRpcClient for the contract handlers. GetInstance lazily builds the
 * instance, whose constructor creates the client and subscribes to its updates. Settings reads,
 * setting writes and pass-through requests all go to the client. Each client update is republished
 * on the event hub as two events, one carrying the raw settings and one carrying capabilities
 * merged with HPD status. A static keep-alive flag is set from the sensor type the first time
 * settings are read successfully.
 */
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities;
using System;
using SmartInteractAddin.PayloadTypes.ZeroTouch;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SmartInteractAddin.ContractHandlers.ZeroTouch
{
    public class ZeroTouchAgent 
    {
        /// <summary>
        /// Lazy runs the private constructor once, on first GetInstance, with Lazy's default
        /// thread-safe initialization.
        /// </summary>
        private static Lazy<ZeroTouchAgent> _instance = new Lazy<ZeroTouchAgent>(() => { return new ZeroTouchAgent(); });

        private HumanPresenceDetectionRpcClient _client;
        private static object _initLock = new object();
        /// <summary>
        /// Set to true by every GetInstance call, including the internal ones in GetHPDStatus, and
        /// set to false only by Uninit.
        /// </summary>
        private static bool _initStatus = false;

        /// <summary>
        /// Static and read or written without the lock; it stays true once set, because GetSettings
        /// re-evaluates it only while it is false.
        /// </summary>
        private static bool _isNeedKeepAlive = false;

        public static bool IsInit()
        {
            lock (_initLock)
            {
                return _initStatus;
            }
        }

        /// <summary>
        /// Undo init operation, relase resource accordingly
        /// </summary>
        public void Uninit()
        {
            lock (_initLock)
            {
                // After Uninit the singleton still exists but holds no client. GetInstance does
                // not rebuild the client, so Initialize must be called before settings calls do
                // anything again.
                if (_client != null)
                {
                    _client.StatusUpdated -= FireSettingsChangedEvent;
                    _client.Disconnect();
                    _client = null;
                }
                _initStatus = false;
            }
        }

        public void Initialize()
        {
            // Initialize runs outside the lock, so the null check and the assignment are not
            // atomic with Uninit.
            if (_client == null)
            {
                _client = new HumanPresenceDetectionRpcClient();

                if (_client != null)
                {
                    // The service subscription is made before the StatusUpdated subscription, so
                    // an update arriving in between reaches no handler.
                    _client.RegisterCallback();
                    _client.StatusUpdated += FireSettingsChangedEvent;
                }
            }
        }

        public static ZeroTouchAgent GetInstance()
        {
            lock (_initLock)
            {
                _initStatus = true;
                return _instance.Value;
            }
        }

        public static bool GetZeroTouchKeepAliveStatus()
        {
            return _isNeedKeepAlive;
        }

        public static void SetZeroTouchKeepAliveStatus(bool status)
        {
            Logger.Info($"ZeroTouch  SetZeroTouchKeepAliveStatus {status}");
            _isNeedKeepAlive = status;
            // The stored flag is updated before RequestKeepAlive is called.
            CommonRequest.RequestKeepAlive();
        }

        public string GetSettings()
        {
            string settingString = _client == null ? string.Empty : _client.GetAllSetting();
            // The client's GetAllSetting always returns a formatted object, so the string is empty
            // only when there is no client. The keep-alive check then runs on each read until a
            // CVDSP sensor sets the flag to true.
            if (settingString != string.Empty && _client != null && !_isNeedKeepAlive)
            {
                // Calls the service a second time; an inner client that became null after the
                // first read gives false.
                SetZeroTouchKeepAliveStatus(_client.IsCVDSP());
            }
            return settingString;
        }

        public string HandleRequest(string request)
        {
            if (_client != null)
            {
                return _client.HandleRequest(request);
            }

            return string.Empty;
        }

        public long SetSettings(string itemName, string itemValue)
        {
            long ret = 0;

            // A missing client returns -255, the same code the client uses for a null inner
            // service object, and ZeroTouchResponder stops processing on that code.
            if (_client == null)
            {
                return -255;
            }

            // An unrecognised item name matches no case and returns 0, the same as success.
            switch (itemName)
            {
                case "SetApproachEnabled":
                    {
                        // bool.Parse, int.Parse and uint.Parse throw a FormatException on
                        // malformed values; it is not caught here and passes to the caller.
                        ret = _client.SetApproachEnabled(bool.Parse(itemValue));
                    }
                    break;
                case "SetApproachDistance":
                    {
                        ret = _client.SetApproachDistance(int.Parse(itemValue));
                    }
                    break;
                case "SetApproachDistanceAutoAdjust":
                    {
                        ret = _client.SetApproachDistanceAutoAdjust(bool.Parse(itemValue));
                    }
                    break;
                case "SetPresenceLeaveEnabled":
                    {
                        ret = _client.SetPresenceLeaveEnabled(bool.Parse(itemValue));
                    }
                    break;
                case "SetPresenceLeaveWaitTime":
                    {
                        ret = _client.SetPresenceLeaveWaitTime(int.Parse(itemValue));
                    }
                    break;
                case "SetPresenceLeaveCameraAssist":
                    {
                        ret = _client.SetPresenceLeaveCameraAssist(bool.Parse(itemValue));
                    }
                    break;
                case "SetPresenceLeaveDistance":
                    {
                        ret = _client.SetPresenceLeaveDistance(int.Parse(itemValue));
                    }
                    break;
                case "SetPresenceLeaveDistanceAutoAdjust":
                    {
                        ret = _client.SetPresenceLeaveDistanceAutoAdjust(bool.Parse(itemValue));
                    }
                    break;
                case "SetVideoAutoPauseResume":
                    {
                        ret = _client.SetVideoAutoPauseResume(bool.Parse(itemValue));
                    }
                    break;
                case "SetEnabledYogaMode":
                    {
                        ret = _client.SetEnabledYogaMode(uint.Parse(itemValue));
                    }
                    break;
            }

            return ret;
        }

        public string GetHPDStatus(string request)
        {
            // Sends two internal requests in order and merges both payloads into one flat JSON
            // object. When a reply string is empty, that half is skipped.
            var ir = new InternalRequest() { Command = "Get-ExtendCapabilities", Payload = string.Empty };

            var capabilitiesAndStatus = new Dictionary<string, string>();

            string isrt = GetInstance().HandleRequest(ir.ToJson());
            Logger.Info("ZeroTouch CommandGet_ExtendCapabilities " + ir.ToJson() + " " + isrt);

            if (!string.IsNullOrEmpty(isrt))
            {
                var ret = Evritra.VantageService.Utilities.SerializeUtil.Serialization<InternalResponse>.FromJson(isrt);
                
                var caps = JsonConvert.DeserializeObject<Dictionary<string, string>>(ret.Payload);
                foreach (var cap in caps)
                {
                    // Capability keys get the suffix _Supported, so a capability K with value V
                    // becomes "K_Supported":"V". This keeps them apart from the plain status keys
                    // added below.
                    capabilitiesAndStatus.Add(cap.Key + "_Supported", cap.Value);
                }
            }

            var isrs = new InternalRequest() { Command = "Get-HPDStatus", Payload = string.Empty };
            string isrss = GetInstance().HandleRequest(isrs.ToJson());
            Logger.Info("ZeroTouch CommandGet_HPDStatus " + isrs.ToJson() + " " + isrss);

            if (!string.IsNullOrEmpty(isrss))
            {
                var ret = Evritra.VantageService.Utilities.SerializeUtil.Serialization<InternalResponse>.FromJson(isrss);
                
                var status = JsonConvert.DeserializeObject<Dictionary<string, string>>(ret.Payload);
                foreach (var s in status)
                {
                    // Dictionary.Add throws if a status key equals a key already added.
                    capabilitiesAndStatus.Add(s.Key, s.Value);
                }
            }

            string response = JsonConvert.SerializeObject(capabilitiesAndStatus);
            Logger.Info("ZeroTouch CommandGet_HPDStatus response " + response);

            return response;
        }

        public bool IsCVDSPZeroTouchSupport()
        {
            return _client != null && _client.IsCVDSPZeroTouchSupport();
        }

        public void Reset()
        {
            if (_client != null)
            {
                Logger.Info("ZeroTouch Reset");
                // Reset only switches video auto pause/resume off, and it ignores the result code.
                _client.SetVideoAutoPauseResume(false);
            }
        }

        private ZeroTouchAgent()
        {
            // Runs once under Lazy, so the client is created and subscribed during the first
            // GetInstance call.
            Initialize();
        }

        /// <summary>
        /// Called on the thread-pool task started by the client. An exception here is caught and
        /// logged by that task's inner catch.
        /// </summary>
        private void FireSettingsChangedEvent(object sender, string e)
        {
            Logger.Info("----------FireSettingsChangedEvent to UI-------");
            var evt = new Event();
            evt.Name = "SystemManagement.ZeroTouch.SettingsChangedEvent";
            evt.EventArgs = e;
            Logger.Info("ZeroTouch ZeroTouchSettingsChangedEvent: " + e);
            // The raw settings JSON is published first, so it has already gone out even if
            // building the HPD status below throws.
            EventHelper.FireCustomEvent(evt);

            var request = new List<string> { "all" };
            string requestJson = JsonConvert.SerializeObject(request);

            var hpdEvt = new Event()
            {
                Name = "SystemManagement.ZeroTouch.HPDSettingsChangedEvent",
                EventArgs = GetHPDStatus(requestJson),
            };
            Logger.Info("ZeroTouch ZeroTouchHPDSettingsChangedEvent: " + hpdEvt.EventArgs);
            EventHelper.FireCustomEvent(hpdEvt);
            Logger.Info("----------FireSettingsChangedEvent to UI------- End");
        }
    }
}
