/*
 * Turns Smart Scenario notifications into named Vantage custom events and one telemetry record.
 * The On… methods put a payload string into an Event with a fixed name, log it and fire it through
 * EventHelper. The L1/L2 and knowledge-graph methods first read the scene_mode registry value and
 * fire only when it is "2". OnAutoManualModeSwitched fires only when the requested mode crosses
 * the auto/manual boundary. SendBigData asks the native plugin for the current scene type and logs
 * it with the toggle data. Two methods build the JSON subscription parameters, a clientid plus an
 * event array.
 */
using System;
using System.Security.Principal;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.TelemetryClient;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SmartScenarioAddin.ContractHandlers;
using SmartScenarioAddin.Tool;

namespace EventCenter
{
    /// <summary>
    /// All members are static, so callers use the class without creating an instance.
    /// </summary>
    class EventCenter
    {
        // Class description:Fire custom event in vantage

        // Event Description: SmartScenario Event
        private const string SMARTSCENARIOEVENTNAME = @"Evritra.SmartScenarioEvent";

        // Specific card use
        private const string SMARTSCENARIODISPATCHERNAME = "Evritra.SmartScenarioDispatcherEvent";

        // Event Description: Smart Scenario L1&L2 Change Event
        private const string L1L2CHANGEEVENTNAME = @"Evritra.SmartScenarioL1L2ChangeEvent"; 

        // vantage addin framework use
        private const string AUTOMANUALMODECHANGEEVENTNAME = @"Evritra.SmartScenarioAutoManualModeChangeEvent";

        // Knowledge Graph Change Event
        private const string KNOWLEDGEGRAPHCHANGEEVENTNAME = @"Evritra.SmartScenarioKnowledgeGraphChangeEvent";

        #region get event data
        /// <summary>
        /// The product name, the version and the common app key identify the telemetry logger that
        /// SendBigData creates.
        /// </summary>
        private const string _bigDataProductName = "SmartScenarioAddin";
        private const string _bigDataProductVersion = "1.0.3.0";
        private const string _bigDataCommonAppKey = "YOUR_COMMON_APP_KEY";
        private const string _bigDataUserEngagementAppKey = "YOUR_USER_ENGAGEMENT_APP_KEY";

        /// <summary>
        /// Returns the JSON text {"clientid": 3001, "event": [1001]}; JObject.ToString() by default
        /// adds line breaks and indentation.
        /// </summary>
        public static string GetL1L2EventParameters()
        {
            JObject parameters = new JObject
            {
                ["clientid"] = 3001,
                ["event"] = new JArray(1001)
            };
            return parameters.ToString();
        }

        /// <summary>
        /// True only when scene_mode under the F0900 key reads "2". A missing key or value makes
        /// Registry.GetValue return null, and the null-conditional turns that into false instead of
        /// throwing.
        /// </summary>
        private static bool IsAutoMode()
        {
            object value = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Evritra\SmartEngine\modules\F0900", "scene_mode", null);
            return value?.ToString() == "2";
        }

        /// <summary>
        /// Same shape as GetL1L2EventParameters, but with clientid 1019 and the event list [1002].
        /// </summary>
        public static string GetKnowledgeGraphParameters()
        {
            JObject parameters = new JObject
            {
                ["clientid"] = 1019,
                ["event"] = new JArray(1002)
            };
            return parameters.ToString();
        }

        /// <summary>
        /// Fires the scenario event with the data passed through unchanged; unlike OnL1L2Changed,
        /// it checks neither the mode nor whether the data is empty.
        /// </summary>
        public static void OnAutoModeSceneChanged(string data)
        {
            Event automationSceneChangedEvent = new Event
            {
                Name = SMARTSCENARIOEVENTNAME,
                EventArgs = data
            };

            // Fire event
            LogUtil.Logger.Info(" Fire Custom Event: Name = " + automationSceneChangedEvent.Name
                + ", EventArgs = " + automationSceneChangedEvent.EventArgs + " ");
            EventHelper.FireCustomEvent(automationSceneChangedEvent);
        }

        // Specific for card use
        public static void OnDispatcherTriggerEnded(string eventArgs)
        {
            // Forwards the card's args unchanged under the dispatcher event name, with no
            // auto-mode check.
            Event dispatcherEvent = new Event
            {
                Name = SMARTSCENARIODISPATCHERNAME,
                EventArgs = eventArgs
            };

            // Fire event
            LogUtil.Logger.Info(" Fire Custom Event: Name = " + dispatcherEvent.Name
                + ", EventArgs = " + dispatcherEvent.EventArgs + " ");
            EventHelper.FireCustomEvent(dispatcherEvent);
        }

        /// <summary>
        /// Logs telemetry only for action "SES0004". The code expects data[0].value to hold a JSON
        /// string of its own. For example,
        /// {"action":"SES0004","data":[{"value":"{\"key\":1,\"value\":0}"}]} gives key 1 and value
        /// 0, which are sent as IsLongPressed and IsChecked. Nothing here catches a parse or cast
        /// exception, so it reaches the caller.
        /// </summary>
        public static void SendBigData(string eventArgs)
        {
            JObject eventObj = JObject.Parse(eventArgs);
            if (eventObj["action"].ToString() == "SES0004")
            {
                JObject actionData = JObject.Parse(eventObj["data"][0]["value"].ToString());
                int key = (int)actionData["key"];
                int value = (int)actionData["value"];

                // Makes a synchronous round trip into the native plugin, whose reply must be JSON.
                // The event is logged only if that reply carries an stype field.
                JObject sceneInfo = JObject.Parse(SEScenarioWrap.Instance.SyncSendMsg("F0900", "get_scene_status", ""));
                if (sceneInfo == null)
                {
                    LogUtil.Logger.Error("Get scene status failed");
                    return;
                }

                if (sceneInfo.SelectToken("stype") != null)
                {
                    int stype = sceneInfo.SelectToken("stype").Value<int>();
                    // Modes-0004
                    TelemetryLogger logger = new TelemetryLogger(_bigDataProductName, _bigDataProductVersion, _bigDataCommonAppKey);
                    logger.LogEvent("Modes-0004", new { Stype = stype, IsLongPressed = key, IsChecked = value });
                }
            }
        }

        // Fire L1 & L2 change event
        public static void OnL1L2Changed(string eventArgs)
        {
            // The mode check comes before the empty check, so in manual mode even valid payloads
            // are dropped with only an info log.
            if (!IsAutoMode())
            {
                LogUtil.Logger.Info("OnL1L2Changed skipped: not in auto mode");
                return;
            }

            if (string.IsNullOrEmpty(eventArgs))
            {
                LogUtil.Logger.Info("eventArgs is null, return");
                return;
            }

            Event l1L2ChangeEvent = new Event
            {
                Name = L1L2CHANGEEVENTNAME,
                EventArgs = eventArgs
            };

            // Fire event
            LogUtil.Logger.Info(" Fire Custom Event: Name = " + l1L2ChangeEvent.Name
                + ", EventArgs = " + l1L2ChangeEvent.EventArgs + " ");
            EventHelper.FireCustomEvent(l1L2ChangeEvent);
        }

        // Fire Knowledge Graph change event
        public static void OnKnowledgeGraphChanged(string eventArgs)
        {
            // Unlike OnL1L2Changed, a null or empty eventArgs is still fired once auto mode is
            // confirmed.
            if (!IsAutoMode())
            {
                LogUtil.Logger.Info("OnKnowledgeGraphChanged skipped: not in auto mode");
                return;
            }

            Event knowledgeGraphChangeEvent = new Event
            {
                Name = KNOWLEDGEGRAPHCHANGEEVENTNAME,
                EventArgs = eventArgs
            };

            // Fire event
            LogUtil.Logger.Info(" Fire Custom Event: Name = " + knowledgeGraphChangeEvent.Name
                + ", EventArgs = " + knowledgeGraphChangeEvent.EventArgs + " ");
            EventHelper.FireCustomEvent(knowledgeGraphChangeEvent);
        }

        // Fire Auto<->Manual mode switched event
        public static void OnAutoManualModeSwitched(string usersetvalue)
        {
            // Any exception is caught and logged so the caller continues. Examples are a missing
            // scene_mode value, which makes ToString throw on null, and a non-numeric
            // usersetvalue, which fails int.Parse.
            try
            {
                bool isSwitchToAutoMode = usersetvalue == "2"; // "2" means Auto mode

                // Reads scene_mode as it stands at call time; SetSceneModeMapping calls this
                // method before any of its ScenarioAgent.SetMode… calls.
                var currentValue = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Evritra\SmartEngine\modules\F0900", "scene_mode", null).ToString();
                bool isReadCurrentInAutoMode = currentValue == "2";

                LogUtil.Logger.Info("OnAutoManualModeSwitched: userset = " + usersetvalue + ", currentValue : " + currentValue);
                // Only a change between auto and non-auto fires. For example, usersetvalue "3"
                // with registry "2" compares false with true, so {"stype": 3} is fired. "3" with
                // registry "4" compares false with false and is ignored, even though the manual
                // scene differs.
                if (isSwitchToAutoMode == isReadCurrentInAutoMode)
                {
                    LogUtil.Logger.Info("In same Auto/Manual mode, ignore.");
                    return;                
                }

                JObject switchValueObj = new JObject
                {
                    ["stype"] = int.Parse(usersetvalue)
                };

                Event autoManualModeSwitchedEvent = new Event
                {
                    Name = AUTOMANUALMODECHANGEEVENTNAME,
                    EventArgs = switchValueObj.ToString()
                };

                // Fire event
                LogUtil.Logger.Info(" Fire Custom Event: Name = " + autoManualModeSwitchedEvent.Name
                    + ", EventArgs = " + autoManualModeSwitchedEvent.EventArgs + " ");

                EventHelper.FireCustomEvent(autoManualModeSwitchedEvent);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(string.Format("Failed to fire AutoManualModeSwitched event, error: {0}", e));
            }
        }

        #endregion get event data
    }
}
