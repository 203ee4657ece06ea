/*
 * Wraps one SmartSense HumanPresenceDetection service client and turns its settings into
 * hand-built JSON strings and its setters into numeric result codes. The constructor and ReConnect
 * both create the inner client through Init, and Disconnect disposes it and sets it to null. Every
 * public call checks that inner client first, so calls made after a failed Init or after
 * Disconnect return fallback values instead of reaching the service. RegisterCallback subscribes
 * to the service's SettingUpdated event, and that handler raises StatusUpdated with a JSON string
 * on a thread-pool task. EventUsedCount counts the subscriptions that ReConnect and Disconnect
 * remove.
 */
using System;
using SmartSenseHsaRpcClient;
using Evritra.VantageService.Utilities.LogUtil;

namespace SmartInteractAddin.ContractHandlers.ZeroTouch
{
    /// <summary>
    /// Each setter returns 0 on success, -255 when there is no inner client, -1 when the service
    /// call throws, and (for the two distance setters) -2 when the value is not a defined enum
    /// member; every failure is logged, not thrown.
    /// </summary>
    public sealed class HumanPresenceDetectionRpcClient
    {
        /// <summary>
        /// Stays null when Init fails or after Disconnect; every setter checks it, and so do IsCVDSP and
        /// IsCVDSPZeroTouchSupport.
        /// </summary>
        private HumanPresenceDetection _rpcClient = null;
        /// <summary>
        /// constructor
        /// </summary>
        public HumanPresenceDetectionRpcClient()
        {
            // Init catches its own exceptions, so constructing this object does not throw even
            // when the service cannot be reached; the instance is simply left with a null inner
            // client.
            Init();
        }

        /// <summary>
        /// Raised when setting was updated.
        /// </summary>
        public event EventHandler<string> StatusUpdated;

        /// <summary>
        /// Adjusted only when the inner client is non-null: RegisterCallback adds one and
        /// UnRegisterCallback subtracts one. ReConnect and Disconnect read it to decide whether to
        /// unsubscribe.
        /// </summary>
        public int EventUsedCount { get; set; }

        //add this if call need multi events 
        public int RegisterCallback()
        {
            try
            {
                if (_rpcClient != null)
                {
                    // Each call adds one more subscription of the same handler, so after two calls
                    // one service update raises StatusUpdated twice and the counter reads 2.
                    _rpcClient.SettingUpdated += RpcClient_SettingUpdated;
                    //increament callback counter
                    EventUsedCount++;
                }
            }
            catch (Exception e)
            {
                Logger.Error($"HumanPresenceDetectionRpcClient RegisterCallback error:{e.Message}");
            }

            // Returns the counter even when the inner client is null or the subscription threw; in
            // those cases the count is unchanged.
            return EventUsedCount;
        }

        public int UnRegisterCallback()
        {
            try
            {
                if (_rpcClient != null)
                {
                    // The counter goes down whenever the inner client exists, whether or not a
                    // subscription was actually in place, so extra calls can take it below zero.
                    _rpcClient.SettingUpdated -= RpcClient_SettingUpdated;
                    //decreament callback counter
                    EventUsedCount--;
                }
            }
            catch (Exception e)
            {
                Logger.Error($"HumanPresenceDetectionRpcClient UnRegisterCallback error:{e.Message}");
            }

            return EventUsedCount;
        }

        /// <summary>
        /// check whether the sensor is CVDSP
        /// </summary>
        /// <returns></returns>
        public bool IsCVDSP()
        {
            //sensortype 4 means CVDSP
            if (_rpcClient == null)
            {
                return false;
            }
            var result = _rpcClient.GetAllSetting();
            // A null inner client gives false above; service exceptions are not caught here.
            return result.SensorType == SensorType.SensorTypeCVDSP;
        }

        public string GetAllSetting()
        {
            // Doubled braces are literal braces for string.Format. Placeholders {0} to {15} map to
            // sixteen JSON keys, and errorCode is {15}. The values are inserted without quotes, so
            // each argument must already be a JSON literal: true, false, a number or null.
            string formatString = "{{\"capacity\": {0}," +
                                    "\"capability\": {1}," +
                                    "\"sensorType\":{2}," +
                                    "\"approachEnabled\":{3}," +
                                    "\"approachDistance\":{4}," +
                                    "\"approachDistanceAutoAdjust\":{5}," +
                                    "\"presenceLeaveEnabled\":{6}, " +
                                    "\"presenceLeaveWaitTime\":{7}," +
                                    "\"presenceLeaveCameraAssist\":{8}," +
                                    "\"presenceLeaveDistance\":{9}, " +
                                    "\"presenceLeaveDistanceAutoAdjust\":{10}, " +
                                    "\"videoAutoPauseResumeEnabled\":{11}, " +
                                    "\"faceIdRegistered\":{12}, " +
                                    "\"videoAutoPauseResumeVersion\":{13}, " +
                                    "\"enabledYogaMode\":{14}, " +
                                    "\"errorCode\":{15}}}";
            try
            {
                if (_rpcClient != null)
                {
                    HumanPresenceDetectionSetting result = _rpcClient.GetAllSetting();
                    // Each nullable bool becomes the text true, false or null. Each nullable enum
                    // becomes its integer value or null. For example, an ApproachDistance with no
                    // value writes "approachDistance":null.
                    return string.Format(formatString,
                            result.Capacity == true ? "true" : "false",
                            (int)_rpcClient.Capability,
                            result.SensorType.HasValue ? ((int)result.SensorType).ToString() : "null",
                            result.ApproachEnabled.HasValue ? (result.ApproachEnabled.Value == true ? "true" : "false") : "null",
                            result.ApproachDistance.HasValue ? ((int)result.ApproachDistance).ToString() : "null",
                            result.ApproachDistanceAutoAdjust.HasValue ? (result.ApproachDistanceAutoAdjust.Value == true ? "true" : "false") : "null",
                            result.PresenceLeaveEnabled.HasValue ? (result.PresenceLeaveEnabled.Value == true ? "true" : "false") : "null",
                            result.PresenceLeaveWaitTime,
                            result.PresenceLeaveCameraAssist.HasValue ? (result.PresenceLeaveCameraAssist.Value == true ? "true" : "false") : "null",
                            result.PresenceLeaveDistance.HasValue ? ((int)result.PresenceLeaveDistance).ToString() : "null",
                            result.PresenceLeaveDistanceAutoAdjust.HasValue ? (result.PresenceLeaveDistanceAutoAdjust.Value == true ? "true" : "false") : "null",
                            result.VideoAutoPauseResumeEnabled.HasValue ? (result.VideoAutoPauseResumeEnabled.Value == true ? "true" : "false") : "null",
                            result.FaceIdRegistered.HasValue ? (result.FaceIdRegistered.Value == true ? "true" : "false") : "null",
                            result.VideoAutoPauseResumeVersion.HasValue ? ((int)result.VideoAutoPauseResumeVersion).ToString() : "null",
                            result.EnabledYogaMode.HasValue ? ((int)result.EnabledYogaMode).ToString() : "null",
                            0
                            );
                }
                else
                {
                    // With no inner client every field is false, 0 or null, and errorCode is -255,
                    // so callers always receive a well-formed object and must check errorCode to
                    // tell a real read from a fallback.
                    return string.Format(formatString,
                            "false",
                            0,
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            -255
                            );
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to GetAllSetting " + e.Message);
                // Same fallback shape as above, but with errorCode -1, which marks a service call
                // that threw.
                return string.Format(formatString,
                            "false",
                            0,
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            "null",
                            -1
                            );
            }
        }

        public bool IsCVDSPZeroTouchSupport()
        {
            bool isSupport = false;
            // Like the setters, this checks for a null inner client.
            if (_rpcClient == null)
            {
                return isSupport;
            }
            var result = _rpcClient.GetAllSetting();
            // Returns true only when the sensor is CVDSP and Capacity is true; any other sensor
            // type gives false whatever Capacity says. Exceptions from GetAllSetting reach the
            // caller.
            if (result.SensorType == SensorType.SensorTypeCVDSP)
            {
                isSupport = result.Capacity;
            }
            return isSupport;
        }

        public long ResetAllSetting()
        {
            // The result is held in an int and widened to long on return, so the only values ever
            // returned are 0, -1 and -255.
            int ret = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.ResetAllSetting();
                }
                else
                {
                    ret = -255;
                    Logger.Error($"Failed to ResetAllSetting {ret}");
                }
            }
            catch (Exception e)
            {
                ret = -1;
                Logger.Error($"HumanPresenceDetectionRpcClient ResetAllSetting error:{e.Message}");
            }

            return ret;
        }

        public long SetApproachEnabled(bool enabled)
        {
            int ret = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetApproachEnabled(enabled);
                }
                else
                {
                    ret = -255;
                    Logger.Error($"Failed to SetApproachEnabled status {ret}");
                }
            }
            catch (Exception e)
            {
                ret = -1;
                Logger.Error($"HumanPresenceDetectionRpcClient SetApproachEnabled error:{e.Message}");
            }

            return ret;
        }

        public long SetApproachDistance(int distance)
        {
            int ret = 0;
            try
            {
                if (_rpcClient != null)
                {
                    // Enum.IsDefined accepts only an integer that matches a declared member of
                    // ApproachDistanceType; any other integer returns -2 before the service is
                    // called.
                    if (Enum.IsDefined(typeof(ApproachDistanceType), distance))
                    {
                        _rpcClient.SetApproachDistance((ApproachDistanceType)distance);
                    }
                    else
                    {
                        ret = -2;
                        Logger.Error($"Failed to SetApproachDistance {ret}");
                    }
                }
                else
                {
                    ret = -255;
                    Logger.Error($"Failed to SetApproachDistance {ret}");
                }
            }
            catch (Exception e)
            {
                ret = -1;
                Logger.Error($"HumanPresenceDetectionRpcClient SetApproachDistance error:{e.Message}");
            }

            return ret;
        }

        public long SetApproachDistanceAutoAdjust(bool enabled)
        {
            int ret = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetApproachDistanceAutoAdjust(enabled);
                }
                else
                {
                    ret = -255;
                    Logger.Error($"Failed to SetApproachDistanceAutoAdjust {ret}");
                }
            }
            catch (Exception e)
            {
                ret = -1;
                Logger.Error($"HumanPresenceDetectionRpcClient SetApproachDistanceAutoAdjust error:{e.Message}");
            }

            return ret;
        }

        public string HandleRequest(string request)
        {
            // The text failed is returned when there is no inner client or when the call throws;
            // otherwise the caller gets the service's reply string exactly as received.
            string response = "failed";
            try
            {
                if (_rpcClient != null)
                {
                    response = _rpcClient.HandleRequest(request);
                }
                else
                {
                    Logger.Error($"Failed to HandleRequest " + response);
                }
            }
            catch (Exception e)
            {
                Logger.Error($"HumanPresenceDetectionRpcClient HandleRequest error:{e.Message}");
            }
            return response;
        }

        public long SetPresenceLeaveEnabled(bool enabled)
        {
            int ret = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetPresenceLeaveEnabled(enabled);
                }
                else
                {
                    ret = -255;
                    Logger.Error($"Failed to SetPresenceLeaveEnabled {ret}");
                }
            }
            catch (Exception e)
            {
                ret = -1;
                Logger.Error($"HumanPresenceDetectionRpcClient SetPresenceLeaveEnabled error:{e.Message}");
            }

            return ret;
        }

        public long SetPresenceLeaveWaitTime(int waitTime)
        {
            int ret = 0;
            try
            {
                if (_rpcClient != null)
                {
                    // The int is cast to uint without a range check. A negative input such as -1
                    // is reinterpreted as a large unsigned value in an unchecked build, and in a
                    // checked build the overflow goes to the catch block and returns -1.
                    _rpcClient.SetPresenceLeaveWaitTime((uint)waitTime);
                }
                else
                {
                    ret = -255;
                    Logger.Error($"Failed to SetPresenceLeaveWaitTime {ret}");
                }
            }
            catch (Exception e)
            {
                ret = -1;
                Logger.Error($"HumanPresenceDetectionRpcClient SetPresenceLeaveWaitTime error:{e.Message}");
            }

            return ret;
        }

        public long SetPresenceLeaveCameraAssist(bool enabled)
        {
            int ret = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetPresenceLeaveCameraAssist(enabled);
                }
                else
                {
                    ret = -255;
                    Logger.Error($"Failed to SetPresenceLeaveCameraAssist {ret}");
                }
            }
            catch (Exception e)
            {
                ret = -1;
                Logger.Error($"HumanPresenceDetectionRpcClient SetPresenceLeaveCameraAssist error:{e.Message}");
            }

            return ret;
        }

        public long SetPresenceLeaveDistance(int distance)
        {
            int ret = 0;
            try
            {
                if (_rpcClient != null)
                {
                    // Same rule as SetApproachDistance: an integer outside
                    // PresenceLeaveDistanceType returns -2 without calling the service.
                    if (Enum.IsDefined(typeof(PresenceLeaveDistanceType), distance))
                    {
                        _rpcClient.SetPresenceLeaveDistance((PresenceLeaveDistanceType)distance);
                    }
                    else
                    {
                        ret = -2;
                        Logger.Error($"Failed to SetPresenceLeaveDistance {ret}");
                    }
                }
                else
                {
                    ret = -255;
                    Logger.Error($"Failed to SetPresenceLeaveDistance {ret}");
                }
            }
            catch (Exception e)
            {
                ret = -1;
                Logger.Error($"HumanPresenceDetectionRpcClient SetPresenceLeaveDistance error:{e.Message}");
            }

            return ret;
        }

        public long SetPresenceLeaveDistanceAutoAdjust(bool enabled)
        {
            int ret = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetPresenceLeaveDistanceAutoAdjust(enabled);
                }
                else
                {
                    ret = -255;
                    Logger.Error($"Failed to SetPresenceLeaveDistanceAutoAdjust {ret}");
                }
            }
            catch (Exception e)
            {
                ret = -1;
                Logger.Error($"HumanPresenceDetectionRpcClient SetPresenceLeaveDistanceAutoAdjust error:{e.Message}");
            }

            return ret;
        }

        public long SetVideoAutoPauseResume(bool enabled)
        {
            int ret = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetVideoAutoPauseResume(enabled);
                }
                else
                {
                    ret = -255;
                    Logger.Error($"Failed to SetVideoAutoPauseResume {ret}");
                }
            }
            catch (Exception e)
            {
                ret = -1;
                Logger.Error($"HumanPresenceDetectionRpcClient SetVideoAutoPauseResume error:{e.Message}");
            }

            return ret;
        }

        public long SetEnabledYogaMode(uint mode)
        {
            int ret = 0;
            try
            {
                if (_rpcClient != null)
                {
                    // The uint is cast through int to YogaModeType with no Enum.IsDefined check,
                    // so any number reaches the service as an enum value.
                    _rpcClient.SetEnabledYogaMode((YogaModeType)(int)mode);
                }
                else
                {
                    ret = -255;
                    Logger.Error($"Failed to SetEnabledYogaMode {ret}");
                }
            }
            catch (Exception e)
            {
                ret = -1;
                Logger.Error($"HumanPresenceDetectionRpcClient SetEnabledYogaMode error:{e.Message}");
            }

            return ret;
        }

        //call it when service connect lost
        public void ReConnect()
        {
            // Removes one subscription from the old inner client before Init replaces it. Init
            // creates a new inner client with no subscriptions, so SettingUpdated reaches
            // StatusUpdated again only after RegisterCallback is called.
            if (EventUsedCount > 0)
            {
                UnRegisterCallback();
            }

            // If the HumanPresenceDetection constructor throws here, the assignment in Init never
            // happens and _rpcClient keeps its previous instance.
            Init();
        }

        private void Init()
        {
            try
            {
                _rpcClient = new HumanPresenceDetection();
                // A null inner client at the end of Init is what every public method checks; the
                // null branch here only logs.
                if (_rpcClient == null)
                {
                    Logger.Error("cannot create new instance of HumanPresenceDetectionRpcClient");
                }
            }
            catch (NullReferenceException)
            {
                // A NullReferenceException from the constructor is logged at Info level, not
                // Error; either way _rpcClient is left as it was.
                Logger.Info("HumanPresenceDetectionRpcClient: smart sense driver may not installed or doesn't work");
            }
            catch (Exception e)
            {
                Logger.Error($"Failed init HumanPresenceDetectionRpcClient, error:{e.Message}");
            }
        }

        private void RpcClient_SettingUpdated(object sender, HumanPresenceDetectionSetting e)
        {
            try
            {
                // The handler returns as soon as the task is queued. Formatting and raising
                // StatusUpdated happen on a thread-pool thread, so subscribers can run at the same
                // time as other calls on this object. The outer catch covers only scheduling the
                // task.
                System.Threading.Tasks.Task.Run(() =>
                {
                    // This payload has fifteen placeholders: enabledYogaMode is {13} and errorCode
                    // is {14}. Its shape differs from the one GetAllSetting builds, so subscribers
                    // parsing both strings must allow for the difference.
                    string formatString = "{{\"capacity\": {0}," +
                                    "\"capability\": {1}," +
                                    "\"sensorType\":{2}," +
                                    "\"approachEnabled\":{3}," +
                                    "\"approachDistance\":{4}," +
                                    "\"approachDistanceAutoAdjust\":{5}," +
                                    "\"presenceLeaveEnabled\":{6}, " +
                                    "\"presenceLeaveWaitTime\":{7}," +
                                    "\"presenceLeaveCameraAssist\":{8}," +
                                    "\"presenceLeaveDistance\":{9}, " +
                                    "\"presenceLeaveDistanceAutoAdjust\":{10}, " +
                                    "\"videoAutoPauseResumeEnabled\":{11}, " +
                                    "\"faceIdRegistered\":{12}, " +
                                    "\"enabledYogaMode\":{13}, " +
                                    "\"errorCode\":{14}}}";
                    // The values come from the event's settings argument e, not from a fresh read;
                    // only Capability is read from the client.
                    var updateSetting = string.Format(formatString,
                            e.Capacity == true ? "true" : "false",
                            (int)_rpcClient.Capability,
                            e.SensorType.HasValue ? ((int)e.SensorType).ToString() : "null",
                            e.ApproachEnabled.HasValue ? (e.ApproachEnabled.Value == true ? "true" : "false") : "null",
                            e.ApproachDistance.HasValue ? ((int)e.ApproachDistance).ToString() : "null",
                            e.ApproachDistanceAutoAdjust.HasValue ? (e.ApproachDistanceAutoAdjust.Value == true ? "true" : "false") : "null",
                            e.PresenceLeaveEnabled.HasValue ? (e.PresenceLeaveEnabled.Value == true ? "true" : "false") : "null",
                            e.PresenceLeaveWaitTime,
                            e.PresenceLeaveCameraAssist.HasValue ? (e.PresenceLeaveCameraAssist.Value == true ? "true" : "false") : "null",
                            e.PresenceLeaveDistance.HasValue ? ((int)e.PresenceLeaveDistance).ToString() : "null",
                            e.PresenceLeaveDistanceAutoAdjust.HasValue ? (e.PresenceLeaveDistanceAutoAdjust.Value == true ? "true" : "false") : "null",
                            e.VideoAutoPauseResumeEnabled.HasValue ? (e.VideoAutoPauseResumeEnabled.Value == true ? "true" : "false") : "null",
                            e.FaceIdRegistered.HasValue ? (e.FaceIdRegistered.Value == true ? "true" : "false") : "null",
                            e.EnabledYogaMode.HasValue ? ((int)e.EnabledYogaMode).ToString() : "null",
                            0
                            );
                    try
                    {
                        // A subscriber that throws is caught and logged inside the task, so it
                        // cannot end the background task unobserved.
                        StatusUpdated?.Invoke(this, updateSetting);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("HumanPresenceDetectionRpcClient StatusUpdated invoke error. " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("HumanPresenceDetectionRpcClient StatusUpdated error. " + ex.Message);
            }
        }

        public void Disconnect()
        {
            try
            {

                // Removes one subscription before disposal, matching the single removal in
                // ReConnect.
                if (EventUsedCount > 0)
                {
                    UnRegisterCallback();
                }

                _rpcClient?.Dispose();

                // Once this is null, the setters return -255, GetAllSetting returns errorCode
                // -255, and IsCVDSP and IsCVDSPZeroTouchSupport return false.
                _rpcClient = null;

            }
            catch (Exception e)
            {
                Logger.Error("SmartMotionAlertRpcClient close error " + e.Message);
            }
        }
    }
}
