/*
 * Serves the wireless add-in's contract commands by turning string payloads into Response objects,
 * each built from calls on the SmartWirelessAgent singleton, and relays the agent's callbacks as
 * hub events. Most handlers first poll InitStatus for a few seconds, then call the agent and
 * encode its result as a small JSON or plain-string payload. ErrorCode stays 0 on every path
 * except the net card check in GetRecoveryStatusCommand, so callers must read the payload or
 * ErrorDesc to detect failure. Diagnose-and-fix is split across two methods:
 * DoDiagnoseAndFixCommand claims the shared ScanResult and starts a manual repair, and
 * SmartWirelessAgent_EventChanged records each reported step into ScanResult and ends the scan.
 * InitEvent must run before those callbacks reach this class.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;


using Newtonsoft.Json.Linq;

using SmartDisplayAddin;
using SmartDisplayAddin.AddinStatusMgrHandlers;
using SmartWirelessAddin;

using System;

using System.Threading;
using System.Xml.Serialization;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartWirelessAddin.ContractHandlers
{
    /// <summary>
    /// Holds only static members. Every handler takes a string payload and a progress callback and
    /// returns a Response of type Async, and none of them invokes the callback.
    /// </summary>
    public class SmartWirelessResponder
    {
        /// <summary>
        /// Builds a fixed success response with an empty payload, whatever the payload or callback
        /// hold, and queries no agent state.
        /// </summary>
        public static Response HandleCommand(string payload, Action<Response> reportProgress)
        {
            var response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Async
            };
            return response;

        }

        /// <summary>
        /// Reports whether auto repair is on and how many repairs have run, as the JSON of a
        /// WiFiRecoveryStateResponse. ErrorCode and ErrorDesc come from the net card check, while
        /// the payload comes from GetRepairStatus, so a disabled card still yields a full status
        /// payload.
        /// </summary>
        public static Response GetRecoveryStatusCommand(String payload, Action<Response> reportProgress)
        {
            Logger.Info("Test GetRecoveryStatusCommand command ------");
          
            // If the agent has not initialised, it is polled again before going on. The loop makes
            // up to six checks: i is decremented inside the body and Thread.Sleep(500) sits in the
            // iterator slot, so a 500 ms pause follows every failed check, including the sixth,
            // for about three seconds at most. A successful check breaks before any pause, and the
            // method continues after the loop whether or not initialisation succeeded.
            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do GetRecoveryStatusCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }
            // A false card status sets ErrorCode -1 and ErrorDesc NetCardDisable, and this is the
            // only handler here that returns a nonzero ErrorCode.
            var bStatus = SmartWirelessAgent.GetInstance().GetNetCardStatus();
            var response = new Response()
            {
                ErrorCode = bStatus ? 0 : -1,
                ErrorDesc = bStatus ? "Succeed" : "NetCardDisable",
                Payload = string.Empty,
                Type = ResponseType.Async
            };

            var isRepairOn = new WiFiRecoveryStateResponse();


            // Both start at 0 so that a call which fails still leaves a defined result; status 0
            // maps to close below.
            int status = 0;
            int times = 0;
            try
            {
                SmartWirelessAgent.GetInstance().GetRepairStatus(ref status, ref times);
                Logger.Info("call get status success.");

            }
            catch (Exception ex)
            {
                // On any exception the status is forced to 0, so the payload says close. times
                // keeps whatever value it held when the call threw, which is 0 if it was never
                // assigned.
                status = 0;
                Logger.Error("get repair status error. msg = " + ex.Message);
            }

            // Only status 1 counts as open, and any other value, such as 0 or 2, reports close.
            isRepairOn.Status = status == 1 ? "open" : "close"; ;
            isRepairOn.Times = times;
            response.Payload = isRepairOn.ToJson();
            return response;
        }

        /// <summary>
        /// Starts the game tool through the agent and returns the agent's string verbatim as the
        /// payload, always with ErrorCode 0. The incoming payload is only logged.
        /// </summary>
        public static Response StartGameTool(string payload, Action<Response> reportProgress)
        {
            Logger.Info("GetProfileInfo" + payload); 
            var response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = SmartWirelessAgent.GetInstance().StartSEGameTool(),
                Type = ResponseType.Async
            };
            Logger.Info(response.Payload); 
            return response;
        }

        /// <summary>
        /// Turns auto repair on or off from the payload and tells AddinStatusMgr the wireless
        /// feature's new state. Unlike most handlers here, it does not wait for InitStatus first.
        /// </summary>
        internal static Response SetRecoveryStatusCommand(string payload, Action<Response> progressCallback)
        {
            Logger.Info("SetRecoveryStatusCommand command ");

            var response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Async
            };

            // Only the exact strings 1 and true enable, and 0 and false disable. The comparison is
            // case sensitive, so True or a null payload falls to the invalid branch.
            if (payload == "1" || payload == "true")
            {
                // When the agent refuses to enable, the feature is reported OFF, yet the payload
                // is still true. The payload only confirms that the parameter was accepted, not
                // that repair is now on.
                if (SmartWirelessAgent.GetInstance().SetAutoRepair(1))
                {
                    AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.Wireless, AddinRequest.ON);

                }
                else
                {
                    AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.Wireless, AddinRequest.OFF);

                }
                response.Payload = "true";
            }
            else if (payload == "0" || payload == "false")
            {
                // The return value of SetAutoRepair(0) is not checked, and the feature is reported
                // OFF either way.
                SmartWirelessAgent.GetInstance().SetAutoRepair(0);
                AddinStatusMgr.Instance.StatusChangeEffectOnAddin(FeatureCode.Wireless, AddinRequest.OFF);
                response.Payload = "true";
            }
            else
            {
                // ErrorCode stays 0 here, so callers detect the bad parameter through ErrorDesc or
                // the false payload.
                response.ErrorDesc = "no valid para";
                response.Payload = "false";
            }

            return response;
        }

        /// <summary>
        /// Starts a manual diagnose-and-fix run unless one is already in progress, and returns the
        /// ScanResult JSON. Runs are gated by ScanResult.IsWorking, which this method sets and
        /// SmartWirelessAgent_EventChanged clears when the final step arrives.
        /// </summary>
        internal static Response DoDiagnoseAndFixCommand(string payload, Action<Response> progressCallback)
        {
            Logger.Info("DoDiagnoseAndFixCommand command ");

            // This is the same initialisation wait as the other handlers but shorter: up to three
            // checks with a 500 ms sleep after each failed one, about 1.5 seconds. The run goes
            // ahead even if no check succeeds.
            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                int random = 3;
                while (random > 0)
                {
                    random--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do DoDiagnoseAndFixCommand command ");
                        break;
                    }
                    Thread.Sleep(500);
                }
            }


            // The scan is claimed atomically: because IsWorking is checked and set inside
            // ScanLock, two simultaneous callers cannot both see it free, so only one of them
            // clears Steps and starts a repair.
            bool startScan = false;
            lock (ScanLock)
            {
                if (!ScanResult.IsWorking)
                {
                    ScanResult.IsWorking = true;
                    ScanResult.Steps.Clear();
                    startScan = true;
                }
            }
            // A caller that lost the claim does not start a second repair. It polls IsWorking
            // every 100 ms, up to 300 times (about 30 seconds), and returns the finished
            // ScanResult as soon as the running scan ends.
            if (!startScan)
            {
                Logger.Warn("Scan is already running ");

                for (var i = 0; i < 300; i++)
                {
                    if (!ScanResult.IsWorking)
                    {
                        string json;
                        // The JSON is taken under ScanLock so it is not serialised while the
                        // callback is adding to Steps.
                        lock (ScanLock) { json = ScanResult.ToJson(); }
                        var response = new Response()
                        {
                            ErrorCode = 0,
                            ErrorDesc = "Succeed",
                            Payload = json,
                            Type = ResponseType.Async
                        };
                        return response;
                    }
                    Logger.Warn("Scan is over return last.");
                    Thread.Sleep(100);
                }
                // Once the 30 second wait runs out, the caller gets an empty JSON object, and
                // IsWorking is cleared so that a later call can claim a new scan.
                var end = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = "{}",
                    Type = ResponseType.Async
                };
                ScanResult.IsWorking = false;
                return end;
            }

            // The winning caller starts the repair. The steps it produces arrive through
            // SmartWirelessAgent_EventChanged, which fills ScanResult.Steps under ScanLock.
            SmartWirelessAgent.GetInstance().StartManualRepair();

            {
                string json;
                // The payload holds whatever steps have been recorded by the time
                // StartManualRepair returns, and it is taken under the lock as in the waiting
                // path.
                lock (ScanLock) { json = ScanResult.ToJson(); }
                var response = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = json,
                    Type = ResponseType.Async
                };
                return response;
            }
        }

        /// <summary>
        /// Returns a fixed success response with an empty payload and does not read ScanResult.
        /// </summary>
        internal static Response GetDiagnoseAndFixStatusCommand(string payload, Action<Response> progressCallback)
        {
            Logger.Info("GetDiagnoseAndFixStatusCommand command ");

            var response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Async
            };

            return response;


        }

        /// <summary>
        /// Reverts one repair step. The payload must be a JSON object with an integer step; for
        /// example {"step":3} calls UnDoRepair(3) and answers true.
        /// </summary>
        internal static Response DoRevokeActionCommand(string payload, Action<Response> progressCallback)
        {
            Logger.Info("DoRevokeActionCommand command ");
            int step = -1;

            // Any parse failure is only logged. Malformed JSON, a missing step key (obj["step"] is
            // then null and the Value call throws) or a non-integer value all leave step at -1.
            try
            {
                JObject obj = JObject.Parse(payload);
                step = obj["step"].Value<int>();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            // -1 marks a missing usable step, so an explicit {"step":-1} is refused the same way.
            // The refusal is signalled only by the payload false, with ErrorCode 0.
            if (step == -1)
            {
                var response = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = "false",
                    Type = ResponseType.Async
                };

                return response;
            }

            // UnDoRepair's outcome is not inspected, so true only means that a step number was
            // passed on.
            SmartWirelessAgent.GetInstance().UnDoRepair(step);
            var response2 = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = "true",
                Type = ResponseType.Async
            };

            return response2;
        }

    

        /// <summary>
        /// Reads the Wi-Fi switch state and answers {"status":"open"} or {"status":"close"}, after
        /// the same initialisation wait as GetRecoveryStatusCommand.
        /// </summary>
        public static Response GetSwitchStatusCommand(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Test GetSwitchStatusCommand command ------");
            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do GetSwitchStatusCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }
            bool status = SmartWirelessAgent.GetInstance().GetWifiSwitchStatus();



            var response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = status ? "{\"status\":\"open\"}" : "{\"status\":\"close\"}",
                Type = ResponseType.Async
            };
            return response;
        }

        /// <summary>
        /// Sets the Wi-Fi switch from the payload, accepting the same four strings as
        /// SetRecoveryStatusCommand, and reports the resulting state as open or close JSON.
        /// </summary>
        public static Response SetSwitchStatusCommand(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Test SetSwitchStatusCommand command ------");

            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do SetSwitchStatusCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }

            Response response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Async
            };

            // ret only selects the status text, and ErrorCode stays 0 whether the agent call
            // succeeds or not.
            bool ret = false;

            // The reported status is the state the switch is left in: the requested state when the
            // agent call succeeds, and the opposite state when it fails.
            if (payload == "1" || payload == "true")
            {
                ret = SmartWirelessAgent.GetInstance().SetWifiSwitchStatus(true);
                if (ret)
                {
                    response.Payload = "{\"status\":\"open\"}";
                }
                else
                {
                    response.Payload = "{\"status\":\"close\"}";
                }
            }
            else if (payload == "0" || payload == "false")
            {
                ret = SmartWirelessAgent.GetInstance().SetWifiSwitchStatus(false);
                if (ret)
                {
                    response.Payload = "{\"status\":\"close\"}";
                }
                else
                {
                    response.Payload = "{\"status\":\"open\"}";
                }
            }
            else
            {
                // An unrecognised payload leaves ErrorCode 0 and returns the bare string false
                // instead of a status object, without calling the agent.
                response.ErrorDesc = "no valid para";
                response.Payload = "false";
            }
            return response;
        }

        /// <summary>
        /// Enables or disables the Wi-Fi switch from the payload and reports enable or disable
        /// JSON. The agent is not called for an unrecognised payload.
        /// </summary>
        public static Response SetEnableSwitchCommand(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Test SetEnableSwitchCommand command ------");

            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do SetEnableSwitchCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }

            Response response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Async
            };

            // In both branches, a true result from SetEnableWifiSwitch yields enable and a false
            // one yields disable, whichever state was requested.
            bool ret = false;

            // SetEnableWifiSwitch returns the state requested, so "enable" or "disable" is the state
            // the switch is left in.
            if (payload == "1" || payload == "true")
            {
                ret = SmartWirelessAgent.GetInstance().SetEnableWifiSwitch(true);
                if (ret)
                {
                    response.Payload = "{\"status\":\"enable\"}";
                }
                else
                {
                    response.Payload = "{\"status\":\"disable\"}";
                }
            }
            else if (payload == "0" || payload == "false")
            {
                ret = SmartWirelessAgent.GetInstance().SetEnableWifiSwitch(false);
                if (ret)
                {
                    response.Payload = "{\"status\":\"enable\"}";
                }
                else
                {
                    response.Payload = "{\"status\":\"disable\"}";
                }
            }
            else
            {
                response.ErrorDesc = "no valid para";
                response.Payload = "false";
            }
            return response;
        }


        /// <summary>
        /// Returns the agent's Wi-Fi quality JSON unchanged when GetWifiQuality reports success, or
        /// an empty payload otherwise. ErrorCode is 0 either way, so an empty payload is the only
        /// failure signal.
        /// </summary>
        public static Response GetWifiQualityCommand(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Test GetWifiQualityCommand command ------");
            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do GetWifiQualityCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }
            string wifiqualityjson = string.Empty;

            bool ret = SmartWirelessAgent.GetInstance().GetWifiQuality(ref wifiqualityjson);

            var response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = ret ? wifiqualityjson : string.Empty,
                Type = ResponseType.Async
            };
            return response;
        }

        /// <summary>
        /// Returns the boost ability string written by GetWifiBoostAbility. The call's return value
        /// is not checked, so on failure the payload is whatever the agent left in the ref
        /// argument, which is the empty string if it wrote nothing.
        /// </summary>
        public static Response GetBoostAbilityCommand(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Test GetBoostAbilityCommand command ------");

            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do GetBoostAbilityCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }
            Response response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Async
            };

            string boostability = "";
            SmartWirelessAgent.GetInstance().GetWifiBoostAbility(ref boostability);
            response.Payload = boostability;
            return response;
        }



        /// <summary>
        /// Reads the boost state and answers open or close JSON, after the usual initialisation
        /// wait.
        /// </summary>
        public static Response GetBoostStatusCommand(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Test GetBoostStatusCommand command ------");
            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do GetBoostStatusCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }
            bool status = SmartWirelessAgent.GetInstance().GetWifiBoostStatus();

            var response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = status ? "{\"status\":\"open\"}" : "{\"status\":\"close\"}",
                Type = ResponseType.Async
            };
            return response;
        }

        /// <summary>
        /// Turns boost on or off from the payload, using the same accepted strings and status
        /// mapping as SetSwitchStatusCommand.
        /// </summary>
        public static Response SetBoostStatusCommand(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Test SetBoostStatusCommand command ------");

            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do SetBoostStatusCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }

            Response response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Async
            };

            bool ret = false;

            // Same mapping as SetSwitchStatusCommand: the status is the boost state left by the
            // agent call.
            if (payload == "1" || payload == "true")
            {
                ret = SmartWirelessAgent.GetInstance().SetWifiBoostStatus(true);
                if (ret)
                {
                    response.Payload = "{\"status\":\"open\"}";
                }
                else
                {
                    response.Payload = "{\"status\":\"close\"}";
                }
            }
            else if (payload == "0" || payload == "false")
            {
                ret = SmartWirelessAgent.GetInstance().SetWifiBoostStatus(false);
                if (ret)
                {
                    response.Payload = "{\"status\":\"close\"}";
                }
                else
                {
                    response.Payload = "{\"status\":\"open\"}";
                }
            }
            else
            {
                // For an invalid payload, ErrorCode stays 0 and the payload is the bare string
                // false.
                response.ErrorDesc = "no valid para";
                response.Payload = "false";
            }
            return response;
        }

        /// <summary>
        /// Returns the agent's list of Windows applications for boost as the payload, passed
        /// through unchanged. When the agent reports failure, ErrorDesc is no valid para and the
        /// payload is false, while ErrorCode stays 0.
        /// </summary>
        public static Response GetWinAppListCommand(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Test GetWinAppListCommand command ------");

            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do GetWinAppListCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }

            Response response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Async
            };
            string applist = "";
            bool ret = SmartWirelessAgent.GetInstance().GetWifiBoostWinAppList(ref applist);

            if (ret)
            {
                response.Payload = applist;
            }
            else
            {
                response.ErrorDesc = "no valid para";
                response.Payload = "false";
            }

            return response;
        }
        /// <summary>
        /// Has the same shape as GetWinAppListCommand but returns the list from
        /// GetWifiBoostBoostAppList.
        /// </summary>
        public static Response GetBoostAppListCommand(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Test GetBoostAppListCommand command ------");

            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do GetBoostAppListCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }

            Response response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Async
            };
            string applist = "";
            bool ret = SmartWirelessAgent.GetInstance().GetWifiBoostBoostAppList(ref applist);

            if (ret)
            {
                response.Payload = applist;
            }
            else
            {
                response.ErrorDesc = "no valid para";
                response.Payload = "false";
            }

            return response;
        }



        /// <summary>
        /// Passes the payload to the agent unchanged as the key of the application whose icon is
        /// wanted, and returns the icon string the agent writes. A failed lookup gives the payload
        /// false with ErrorDesc no valid para.
        /// </summary>
        public static Response GetAppIconCommand(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Test GetAppIconCommand command ------");

            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do GetAppIconCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }

            Response response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Async
            };
            string icon = "";
            bool ret = SmartWirelessAgent.GetInstance().GetWifiBoostAppIcon(payload, ref icon);

            if (ret)
            {
                response.Payload = icon;
            }
            else
            {
                response.ErrorDesc = "no valid para";
                response.Payload = "false";
            }
            return response;

        }
        /// <summary>
        /// Hands the whole payload to SetWifiBoostApp and answers with a JSON boolean,
        /// {"status":true} or {"status":false}, unlike the string status values of the other
        /// setters. ErrorCode stays 0 on failure.
        /// </summary>
        public static Response SetBoostAppCommand(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Test SetBoostAppCommand command ------");

            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do SetBoostAppCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }


            Response response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Async
            };

            bool ret = SmartWirelessAgent.GetInstance().SetWifiBoostApp(payload);
            if (ret)
            {
                response.Payload = "{\"status\":true}";
            }
            else
            {
                response.Payload = "{\"status\":false}";
            }
            return response;
        }
        /// <summary>
        /// Passes the payload to GetWifiBoostAppTime and returns the string it writes. Failure
        /// gives the payload false with ErrorDesc no valid para.
        /// </summary>
        public static Response GetBoostAppTimeCommand(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Test GetBoostAppTimeCommand command ------");
            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do GetBoostAppTimeCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }

            Response response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Async
            };


            string appTimeObj = "";
            bool ret = SmartWirelessAgent.GetInstance().GetWifiBoostAppTime(payload, ref appTimeObj);

            if (ret)
            {
                response.Payload = appTimeObj;
            }
            else
            {
                response.ErrorDesc = "no valid para";
                response.Payload = "false";
            }
            return response;
        }

        /// <summary>
        /// Reads the automatic boost state and answers open or close JSON.
        /// </summary>
        public static Response GetAutoBoostStatusCommand(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Test GetAutoBoostStatusCommand command ------");
            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do GetAutoBoostStatusCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }
            bool status = SmartWirelessAgent.GetInstance().GetWiFiAutoBoostStatus();

            var response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = status ? "{\"status\":\"open\"}" : "{\"status\":\"close\"}",
                Type = ResponseType.Async
            };
            return response;
        }

        /// <summary>
        /// Sets automatic boost from the payload with the same strings and mapping as
        /// SetSwitchStatusCommand.
        /// </summary>
        public static Response SetAutoBoostStatusCommand(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Test SetAutoBoostStatusCommand command ------");

            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do SetAutoBoostStatusCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }

            Response response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Async
            };

            bool ret = false;

            // Same mapping as SetSwitchStatusCommand: the status is the auto boost state left by
            // SetWiFiAutoBoostStatus.
            if (payload == "1" || payload == "true")
            {
                ret = SmartWirelessAgent.GetInstance().SetWiFiAutoBoostStatus(true);
                if (ret)
                {
                    response.Payload = "{\"status\":\"open\"}";
                }
                else
                {
                    response.Payload = "{\"status\":\"close\"}";
                }
            }
            else if (payload == "0" || payload == "false")
            {
                ret = SmartWirelessAgent.GetInstance().SetWiFiAutoBoostStatus(false);
                if (ret)
                {
                    response.Payload = "{\"status\":\"close\"}";
                }
                else
                {
                    response.Payload = "{\"status\":\"open\"}";
                }
            }
            else
            {
                // ErrorCode stays 0, and the bad parameter shows only in ErrorDesc and the false
                // payload.
                response.ErrorDesc = "no valid para";
                response.Payload = "false";
            }
            return response;
        }

        /// <summary>
        /// Returns the automatic boost application list from GetAutoBoostAppList, or false with
        /// ErrorDesc no valid para when the agent reports failure.
        /// </summary>
        public static Response GetAutoBoostAppListCommand(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Test GetAutoBoostAppListCommand command ------");

            if (SmartWirelessAgent.GetInstance().InitStatus() == false)
            {
                for (int i = 6; i > 0; Thread.Sleep(500))
                {
                    i--;
                    if (SmartWirelessAgent.GetInstance().InitStatus())
                    {
                        Logger.Info("init success, do GetAutoBoostAppListCommand command ");
                        break;
                    }
                    else
                        Logger.Info("init fail");

                }
            }

            Response response = new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Async
            };
            string applist = "";
            bool ret = SmartWirelessAgent.GetInstance().GetAutoBoostAppList(ref applist);

            if (ret)
            {
                response.Payload = applist;
            }
            else
            {
                response.ErrorDesc = "no valid para";
                response.Payload = "false";
            }

            return response;
        }


        /// <summary>
        /// Subscribes the two agent callbacks. Each handler is removed before it is added, so
        /// calling this more than once leaves a single subscription per event and no callback is
        /// handled twice.
        /// </summary>
        internal static void InitEvent()
        {

            SmartWirelessAgent.EventChanged -= SmartWirelessAgent_EventChanged;
            SmartWirelessAgent.EventChanged += SmartWirelessAgent_EventChanged;

            SmartWirelessAgent.EventLogChanged -= SmartWirelessAgent_EventLogChanged;
            SmartWirelessAgent.EventLogChanged += SmartWirelessAgent_EventLogChanged;
        }


        /// <summary>
        /// Writes the agent's log text to this add-in's log, and nothing else is done with it.
        /// </summary>
        private static void SmartWirelessAgent_EventLogChanged(string wlog)
        {
            Logger.Info("log = " + wlog);
        }

        /// <summary>
        /// This is shared state between the scan command and the event callback. Claiming a scan
        /// and every access to Steps are done under ScanLock.
        /// </summary>
        public static SmartDisplayAddin.DiagnoseAndFixResponse ScanResult = new DiagnoseAndFixResponse();
        private static readonly object ScanLock = new object();
        /// <summary>
        /// Handles every progress code from the agent. Types 99 and 10 become their own hub events
        /// and return at once. Every other type is recorded as a step in ScanResult and then also
        /// published as an Evritra.SmartWirelessEventArgs event with the raw type and value.
        /// </summary>
        private static void SmartWirelessAgent_EventChanged(int type, int value)
        {
            Logger.Info(string.Format("smart wireless callback {0} {1} ", type, value)); 
            // Type 99 carries the repair count in value, and the event reports the status open
            // together with that count.
            if (type == 99)
            {
                Evritra.VantageService.Utilities.EventHub.EventArgs.Event recoveryStatusEvent = new Event()
                {
                    Name = "WiFiRecoveryNumEvent",
                    EventArgs = new WiFiRecoveryNumEvent()
                    {
                        Status = "open",
                        Times = value
                    }.ToJson()
                };
                Logger.Info(" " + recoveryStatusEvent.EventArgs + " ");
                EventHelper.FireCustomEvent(recoveryStatusEvent);
                return;
            }
            // Type 10 is published as a status change whose Step is 10 and whose Status is the raw
            // value, and it does not touch ScanResult.
            if (type == 10)
            {
                Evritra.VantageService.Utilities.EventHub.EventArgs.Event recoverySwitchEvent = new Event()
                {
                    Name = "WiFiRecoveryStatusChangeEvent",
                    EventArgs = new WiFiRecoveryStatusChangeEvent()
                    {
                        Step = type,
                        Status = value
                    }.ToJson()
                };
                Logger.Info(" " + recoverySwitchEvent.EventArgs + " ");
                EventHelper.FireCustomEvent(recoverySwitchEvent);
                return;
            }
        
            


            // Steps is updated under ScanLock because DoDiagnoseAndFixCommand serialises it and
            // clears it from another thread.
            lock (ScanLock)
            {
            // Each step type keeps one entry, so a repeated callback for the same type overwrites
            // that entry's Value instead of adding another. For example, callbacks (2,1) then
            // (2,3) leave one entry with Step 2 and Value 3.
            var lastTime = ScanResult.Steps.FindLast(t=> t.Step == type);
            if (lastTime != null)
            {
                lastTime.Value = value; 
            }
            else
            {
                lastTime = new StepResult();
                lastTime.Step = type;
                lastTime.Value = value; 
                ScanResult.Steps.Add(lastTime);
            }
            // MessageId and Result are reset on every callback so that a later value for the same
            // step replaces an earlier verdict. Values not matched below, including 1, leave the
            // step counted as passed with no message.
            lastTime.MessageId = string.Empty;
            lastTime.Result = true;
            // Each case maps the value for one step type to a pass or fail Result and, for the
            // listed higher values, a message code. Value 1 only logs and value 2 passes, while
            // types outside 0 to 5 keep the default passing entry.
            switch (type)
            {
                case 0:
                    if (value == 1)
                    {
                        LogUtil.Logger.Info("case0, UI behaviour, value == 1");
                    }
                    else
                    if (value == 2)
                    {
                        LogUtil.Logger.Info("Responder: type=0, value=2, success");
                        lastTime.Result = true;
                    }
                    else
                    if (value == 3)
                    {
                        LogUtil.Logger.Info("Responder: type=0, value=3, need to restart");
                        // Value 3 for step 0 still counts as a pass but attaches a message code.
                        lastTime.MessageId = "A2";
                        lastTime.Result = true;
                    }
                    else
                    if (value == 4)
                    {
                        LogUtil.Logger.Info("Responder: type=0, value=4, repair fail");
                        // Value 4 is the only value that fails step 0.
                        lastTime.MessageId = "A1";
                        lastTime.Result = false;
                    }
                    break;
                case 1:
                    if (value == 1)
                    {
                        LogUtil.Logger.Info("case1, UI behaviour, value == 1");
                    }
                    else
                    if (value == 2)
                    {
                        lastTime.Result = true;
                    }
                    else
                     if (value == 3)
                    {
                        lastTime.MessageId = "B1";
                        lastTime.Result = false;
                    }
                    break;
                case 2:
                    if (value == 1)
                    {
                        LogUtil.Logger.Info("case2, UI behaviour, value == 1");
                    }
                    else
                    if (value == 2)
                    {
                        lastTime.Result = true;
                    }
                    else
                    if (value == 3)
                    {
                        LogUtil.Logger.Info("Responder: type=2, value=3, IP conflict");
                        lastTime.MessageId = "C1";
                        lastTime.Result = false;
                    }
                    else
                     if (value == 4)
                    {
                        LogUtil.Logger.Info("Responder: type=2, value=4, IP wrong");
                        lastTime.MessageId = "C2";
                        lastTime.Result = false;
                    }
                    break;
                case 3:
                    if (value == 1)
                    {
                        LogUtil.Logger.Info("case3, UI behaviour, value == 1");
                    }
                    else
                    if (value == 2)
                    {
                        lastTime.Result = true;
                    }
                    else
                    if (value == 3)
                    {
                        lastTime.MessageId = "D2";
                        lastTime.Result = false;
                    }
                    else
                     if (value == 4)
                    {
                        lastTime.MessageId = "D1";
                        lastTime.Result = false;
                    }
                    else
                     if (value == 5)
                    {
                        // Value 5 is a passing result that can be undone: Undo is set alongside
                        // the message code. DoRevokeActionCommand is the handler that reverts a
                        // step.
                        lastTime.MessageId = "D3";
                        lastTime.Undo = true;
                        lastTime.Result = true;
                    }
                    else
                     if (value == 6)
                    {
                        lastTime.MessageId = "D4";
                        lastTime.Result = false;
                    }
                    break;
                case 4:
                    if (value == 1)
                    {
                        LogUtil.Logger.Info("case4, UI behaviour, value == 1");
                    }
                    else
                    if (value == 2)
                    {
                        lastTime.Result = true;
                    }
                    else
                     if (value == 3)
                    {
                        // As with step 3 value 5, this passing outcome is marked as undoable.
                        lastTime.MessageId = "E1";
                        lastTime.Undo = true;
                        lastTime.Result = true;
                    } 
                    break;
                case 5:
                    if (value == 1)
                    {
                        LogUtil.Logger.Info("case5, UI behaviour, value == 1");
                    }
                    else
                    if (value == 2)
                    {
                        // For step 5, value 2 passes but, unlike value 2 for the other steps,
                        // carries a message code.
                        lastTime.MessageId = "F3";
                        lastTime.Result = true;
                    }
                    else
                     if (value == 3)
                    {
                        lastTime.MessageId = "F1";
                        lastTime.Result = false;
                    }
                    else
                     if (value == 4)
                    {
                        lastTime.MessageId = "F2";
                        lastTime.Result = false;
                    }
                    break;
                default:
                    break;

            }

            if (type == 3 && value == 5)
            {
                lastTime.MessageId = "D3";
                lastTime.Undo = true;
            }
            // Step 5 with any value other than 1 ends the scan. The overall Result is the AND of
            // every step's Result; for example, steps that pass, fail and pass give false.
            // Clearing IsWorking releases callers waiting in DoDiagnoseAndFixCommand and lets the
            // next call claim a new scan.
            if (type == 5 && value != 1)
            {
                LogUtil.Logger.Info("type == 5 && value !=1, end");
                bool allresult = true;
                ScanResult.Steps.ForEach(t => allresult &= t.Result);
                ScanResult.Result = allresult;
                ScanResult.IsWorking = false;
            }
            }

            {
                // This event is published after the lock is released, so its handlers run without
                // holding ScanLock. Step and Status carry the raw type and value, not the mapped
                // Result.
                Evritra.VantageService.Utilities.EventHub.EventArgs.Event smartWirelessEvent = new Event()
                {
                    Name = "Evritra.SmartWirelessEventArgs",
                    EventArgs = new SmartWirelessEventArgs()
                    {
                        Step = type,
                        Status = value
                    }.ToJson()
                };

                LogUtil.Logger.Info(" " + smartWirelessEvent.EventArgs + " "); 
                EventHelper.FireCustomEvent(smartWirelessEvent);
            }
        }
    }
}
