/*
 * Exposes the SmartSense human-presence settings to COM, around a HumanPresenceDetection client
 * that Init builds on a background task, both at construction and on ReConnect. Reads return JSON
 * built from a fixed template. Each setter returns 0 on success, -255 when no client exists yet,
 * -2 when an integer argument is not a defined enum value, and -1 when the call throws.
 * EventUsedCount tracks the SettingUpdated subscriptions so that a replaced client can be detached
 * and re-attached that many times. Updates become JSON on a worker task and are raised as
 * StatusUpdated, which reaches DispatchEvent.
 */
using System;
using GarneVel.InjectionObject.Components.Shared;
using Evritra.VantageService.Utilities;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SmartSenseHsaRpcClient;

namespace GarneVel.InjectionObject.Components.RpcClients
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class HumanPresenceDetectionRpcClient : EventListener
    {
        /// <summary>
        /// Null until Init's task assigns it, so each public method checks it before use and
        /// reports -255, or an errorCode of -255, while it is still missing.
        /// </summary>
        private HumanPresenceDetection _rpcClient;

        public event EventHandler<string> StatusUpdated;

        /// <summary>
        /// The event handler using count
        /// </summary>
        public int EventUsedCount { get; set; }

        public HumanPresenceDetectionRpcClient()
        {
            // Init only starts a task, and EventUsedCount is still zero here, so the first client
            // is created with no SettingUpdated subscriptions.
            Init();
            // StatusUpdated raises are forwarded to DispatchEvent, with "StatusUpdated" as the
            // name passed by RpcClient_SettingUpdated.
            StatusUpdated += DispatchEvent;
        }

        /// <summary>
        /// Each call adds another subscription of the same handler and bumps the count; for
        /// example, two calls make each setting update produce two StatusUpdated events. With no
        /// client yet, nothing is added and the count is returned unchanged.
        /// </summary>
        public int RegisterCallback()
        {
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SettingUpdated += RpcClient_SettingUpdated;
                    EventUsedCount++;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("HumanPresenceDetectionRpcClient RegisterCallback error:" + ex.Message);
            }

            return EventUsedCount;
        }

        /// <summary>
        /// The count is decremented on every call that finds a client. Unbalanced calls can
        /// therefore take it below zero, and the Init and ReConnect loops then run no iterations.
        /// </summary>
        public int UnRegisterCallback()
        {
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SettingUpdated -= RpcClient_SettingUpdated;
                    EventUsedCount--;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("HumanPresenceDetectionRpcClient UnRegisterCallback error:" + ex.Message);
            }

            return EventUsedCount;
        }

        public string GetAllSetting()
        {
            // The doubled braces become literal JSON braces in string.Format, and the values fill
            // placeholders 0 to 15 unquoted, so they must already be JSON literals such as true,
            // false, null or a number.
            string jsonTemplate = "{{\"capacity\": {0}," +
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
                    var setting = _rpcClient.GetAllSetting();
                    // Capability is read from the client rather than from the settings object.
                    // Nullable flags become true, false or null, and nullable enums become their
                    // integer value or null. PresenceLeaveWaitTime is not nullable and is always
                    // written as an integer. The errorCode is 0.
                    return string.Format(jsonTemplate,
                        setting.Capacity ? "true" : "false",
                        (int)_rpcClient.Capability,
                        setting.SensorType.HasValue ? ((int)setting.SensorType.Value).ToString() : "null",
                        setting.ApproachEnabled.HasValue ? (setting.ApproachEnabled.Value ? "true" : "false") : "null",
                        setting.ApproachDistance.HasValue ? ((int)setting.ApproachDistance.Value).ToString() : "null",
                        setting.ApproachDistanceAutoAdjust.HasValue ? (setting.ApproachDistanceAutoAdjust.Value ? "true" : "false") : "null",
                        setting.PresenceLeaveEnabled.HasValue ? (setting.PresenceLeaveEnabled.Value ? "true" : "false") : "null",
                        ((int)setting.PresenceLeaveWaitTime).ToString(),
                        setting.PresenceLeaveCameraAssist.HasValue ? (setting.PresenceLeaveCameraAssist.Value ? "true" : "false") : "null",
                        setting.PresenceLeaveDistance.HasValue ? ((int)setting.PresenceLeaveDistance.Value).ToString() : "null",
                        setting.PresenceLeaveDistanceAutoAdjust.HasValue ? (setting.PresenceLeaveDistanceAutoAdjust.Value ? "true" : "false") : "null",
                        setting.VideoAutoPauseResumeEnabled.HasValue ? (setting.VideoAutoPauseResumeEnabled.Value ? "true" : "false") : "null",
                        setting.FaceIdRegistered.HasValue ? (setting.FaceIdRegistered.Value ? "true" : "false") : "null",
                        setting.VideoAutoPauseResumeVersion.HasValue ? ((int)setting.VideoAutoPauseResumeVersion.Value).ToString() : "null",
                        setting.EnabledYogaMode.HasValue ? ((int)setting.EnabledYogaMode.Value).ToString() : "null",
                        0);
                }

                // No client exists yet: capacity is false, capability is 0, every other field is
                // null, and errorCode is -255.
                return string.Format(jsonTemplate,
                    "false",   //capacity
                    0,   //capability
                    "null",   //sensorType
                    "null",   //approachEnabled
                    "null",   //approachDistance
                    "null",   //approachDistanceAutoAdjust
                    "null",   //presenceLeaveEnabled
                    "null",   //presenceLeaveWaitTime
                    "null",   //presenceLeaveCameraAssist
                    "null",   //presenceLeaveDistance
                    "null",   //presenceLeaveDistanceAutoAdjust
                    "null",   //videoAutoPauseResumeEnabled
                    "null",   //faceIdRegistered
                    "null",   //videoAutoPauseResumeVersion
                    "null",   //enabledYogaMode
                    -255);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to GetAllSetting " + ex.Message);
            }

            // Reached only when reading or formatting threw; it has the same empty shape as the
            // no-client case, but errorCode is -1.
            return string.Format(jsonTemplate,
                "false",   //capacity
                0,   //capability
                "null",   //sensorType
                "null",   //approachEnabled
                "null",   //approachDistance
                "null",   //approachDistanceAutoAdjust
                "null",   //presenceLeaveEnabled
                "null",   //presenceLeaveWaitTime
                "null",   //presenceLeaveCameraAssist
                "null",   //presenceLeaveDistance
                "null",   //presenceLeaveDistanceAutoAdjust
                "null",   //videoAutoPauseResumeEnabled
                "null",   //faceIdRegistered
                "null",   //videoAutoPauseResumeVersion
                "null",   //enabledYogaMode
                -1);
        }

        /// <summary>
        /// Status starts at 0 and is overwritten only on failure; for example, before Init's task
        /// has finished, this logs "Failed to ResetAllSetting -255" and returns -255.
        /// </summary>
        public long ResetAllSetting()
        {
            var status = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.ResetAllSetting();
                }
                else
                {
                    status = -255;
                    LogUtil.Logger.Error($"Failed to ResetAllSetting {status}");
                }
            }
            catch (Exception ex)
            {
                status = -1;
                LogUtil.Logger.Error("HumanPresenceDetectionRpcClient ResetAllSetting error:" + ex.Message);
            }

            return status;
        }

        public long SetApproachEnabled(bool enabled)
        {
            var status = 0;
            try
            {
                if (_rpcClient != null)
                {
                    // When the client exists and the call returns without throwing, the status
                    // stays 0.
                    _rpcClient.SetApproachEnabled(enabled);
                }
                else
                {
                    status = -255;
                    LogUtil.Logger.Error($"Failed to SetApproachEnabled status {status}");
                }
            }
            catch (Exception ex)
            {
                status = -1;
                LogUtil.Logger.Error("HumanPresenceDetectionRpcClient SetApproachEnabled error:" + ex.Message);
            }

            return status;
        }

        public long SetApproachDistance(int distance)
        {
            var status = 0;
            try
            {
                if (_rpcClient != null)
                {
                    // Checks that distance equals one of the values defined by
                    // ApproachDistanceType. An undefined value returns -2 without calling the
                    // client.
                    if (Enum.IsDefined(typeof(ApproachDistanceType), distance))
                    {
                        _rpcClient.SetApproachDistance((ApproachDistanceType)distance);
                    }
                    else
                    {
                        status = -2;
                        LogUtil.Logger.Error($"Failed to SetApproachDistance {status}");
                    }
                }
                else
                {
                    status = -255;
                    LogUtil.Logger.Error($"Failed to SetApproachDistance {status}");
                }
            }
            catch (Exception ex)
            {
                status = -1;
                LogUtil.Logger.Error("HumanPresenceDetectionRpcClient SetApproachDistance error:" + ex.Message);
            }

            return status;
        }

        public long SetApproachDistanceAutoAdjust(bool enabled)
        {
            var status = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetApproachDistanceAutoAdjust(enabled);
                }
                else
                {
                    status = -255;
                    LogUtil.Logger.Error($"Failed to SetApproachDistanceAutoAdjust {status}");
                }
            }
            catch (Exception ex)
            {
                status = -1;
                LogUtil.Logger.Error("HumanPresenceDetectionRpcClient SetApproachDistanceAutoAdjust error:" + ex.Message);
            }

            return status;
        }

        public long SetPresenceLeaveEnabled(bool enabled)
        {
            var status = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetPresenceLeaveEnabled(enabled);
                }
                else
                {
                    status = -255;
                    LogUtil.Logger.Error($"Failed to SetPresenceLeaveEnabled {status}");
                }
            }
            catch (Exception ex)
            {
                status = -1;
                LogUtil.Logger.Error("HumanPresenceDetectionRpcClient SetPresenceLeaveEnabled error:" + ex.Message);
            }

            return status;
        }

        public long SetPresenceLeaveWaitTime(int waitTime)
        {
            var status = 0;
            try
            {
                if (_rpcClient != null)
                {
                    // Validated against PresenceLeaveWaitTimeType, but the client receives the
                    // number itself as a uint rather than the enum.
                    if (Enum.IsDefined(typeof(PresenceLeaveWaitTimeType), waitTime))
                    {
                        _rpcClient.SetPresenceLeaveWaitTime((uint)waitTime);
                    }
                    else
                    {
                        status = -2;
                        LogUtil.Logger.Error($"Failed to SetPresenceLeaveWaitTime {status}");
                    }
                }
                else
                {
                    status = -255;
                    LogUtil.Logger.Error($"Failed to SetPresenceLeaveWaitTime {status}");
                }
            }
            catch (Exception ex)
            {
                status = -1;
                LogUtil.Logger.Error("HumanPresenceDetectionRpcClient SetPresenceLeaveWaitTime error:" + ex.Message);
            }

            return status;
        }

        public long SetPresenceLeaveCameraAssist(bool enabled)
        {
            var status = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetPresenceLeaveCameraAssist(enabled);
                }
                else
                {
                    status = -255;
                    LogUtil.Logger.Error($"Failed to SetPresenceLeaveCameraAssist {status}");
                }
            }
            catch (Exception ex)
            {
                status = -1;
                LogUtil.Logger.Error("HumanPresenceDetectionRpcClient SetPresenceLeaveCameraAssist error:" + ex.Message);
            }

            return status;
        }

        public long SetPresenceLeaveDistance(int distance)
        {
            var status = 0;
            try
            {
                if (_rpcClient != null)
                {
                    if (Enum.IsDefined(typeof(PresenceLeaveDistanceType), distance))
                    {
                        // Same rule as SetApproachDistance: only values defined by
                        // PresenceLeaveDistanceType reach the client, and any other value returns
                        // -2.
                        _rpcClient.SetPresenceLeaveDistance((PresenceLeaveDistanceType)distance);
                    }
                    else
                    {
                        status = -2;
                        LogUtil.Logger.Error($"Failed to SetPresenceLeaveDistance {status}");
                    }
                }
                else
                {
                    status = -255;
                    LogUtil.Logger.Error($"Failed to SetPresenceLeaveDistance {status}");
                }
            }
            catch (Exception ex)
            {
                status = -1;
                LogUtil.Logger.Error("HumanPresenceDetectionRpcClient SetPresenceLeaveDistance error:" + ex.Message);
            }

            return status;
        }

        public long SetPresenceLeaveDistanceAutoAdjust(bool enabled)
        {
            var status = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetPresenceLeaveDistanceAutoAdjust(enabled);
                }
                else
                {
                    status = -255;
                    LogUtil.Logger.Error($"Failed to SetPresenceLeaveDistanceAutoAdjust {status}");
                }
            }
            catch (Exception ex)
            {
                status = -1;
                LogUtil.Logger.Error("HumanPresenceDetectionRpcClient SetPresenceLeaveDistanceAutoAdjust error:" + ex.Message);
            }

            return status;
        }

        public long SetVideoAutoPauseResume(bool enabled)
        {
            var status = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetVideoAutoPauseResume(enabled);
                }
                else
                {
                    status = -255;
                    LogUtil.Logger.Error($"Failed to SetVideoAutoPauseResume {status}");
                }
            }
            catch (Exception ex)
            {
                status = -1;
                LogUtil.Logger.Error("HumanPresenceDetectionRpcClient SetVideoAutoPauseResume error:" + ex.Message);
            }

            return status;
        }

        public long SetEnabledYogaMode(uint mode)
        {
            var status = 0;
            try
            {
                if (_rpcClient != null)
                {
                    // Unlike the distance and wait-time setters, there is no IsDefined check here,
                    // so mode is cast straight to YogaModeType and only a missing client or a
                    // thrown exception changes the status from 0.
                    _rpcClient.SetEnabledYogaMode((YogaModeType)mode);
                }
                else
                {
                    status = -255;
                    LogUtil.Logger.Error($"Failed to SetEnabledYogaMode {status}");
                }
            }
            catch (Exception ex)
            {
                status = -1;
                LogUtil.Logger.Error("HumanPresenceDetectionRpcClient SetEnabledYogaMode error:" + ex.Message);
            }

            return status;
        }

        /// <summary>
        /// Removes every counted subscription from the old client before replacing it; the new
        /// client is subscribed again once per counted registration.
        /// </summary>
        public void ReConnect()
        {
            try
            {
                // Takes the current client once and removes the handler as many times as
                // RegisterCallback added it. _rpcClient keeps pointing to the old client until
                // Init's task assigns the new one.
                var oldClient = _rpcClient;
                if (oldClient != null)
                {
                    for (var i = 0; i < EventUsedCount; i++)
                    {
                        oldClient.SettingUpdated -= RpcClient_SettingUpdated;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while detaching is only logged; Init still runs below.
                LogUtil.Logger.Error("HumanPresenceDetectionRpcClient ReConnect error:" + ex.Message);
            }

            Init();
        }

        private void Init()
        {
            // Construction runs on a worker task, so ReConnect and the constructor return at once.
            // The subscriptions are attached before the field is assigned, so the new client is
            // already subscribed when other methods first see it.
            Task.Run(() =>
            {
                try
                {
                    var client = new HumanPresenceDetection();
                    // Re-applies one subscription per counted RegisterCallback, which keeps the
                    // count and the new client's subscriptions equal.
                    for (var i = 0; i < EventUsedCount; i++)
                    {
                        client.SettingUpdated += RpcClient_SettingUpdated;
                    }

                    _rpcClient = client;
                    if (_rpcClient == null)
                    {
                        LogUtil.Logger.Error("cannot create new instance of HumanPresenceDetectionRpcClient");
                    }
                }
                catch (NullReferenceException)
                {
                    LogUtil.Logger.Info("HumanPresenceDetectionRpcClient: smart sense driver may not installed or doesn't work");
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Failed init HumanPresenceDetectionRpcClient, error:" + ex.Message);
                }
            });
        }

        /// <summary>
        /// Formatting and raising run on a worker task, so the event source's thread is not held.
        /// The surrounding catch sees only a failure to start the task, not exceptions thrown
        /// inside it.
        /// </summary>
        private void RpcClient_SettingUpdated(object sender, HumanPresenceDetectionSetting e)
        {
            try
            {
                Task.Run(() =>
                {
                    // This template has no videoAutoPauseResumeVersion key, so it uses
                    // placeholders 0 to 14. Capability comes from the current _rpcClient, while
                    // the other fields come from the event's settings object.
                    var stringData = string.Format("{{\"capacity\": {0}," +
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
                                                   "\"errorCode\":{14}}}",
                        e.Capacity ? "true" : "false",
                        (int)_rpcClient.Capability,
                        e.SensorType.HasValue ? ((int)e.SensorType.Value).ToString() : "null",
                        e.ApproachEnabled.HasValue ? (e.ApproachEnabled.Value ? "true" : "false") : "null",
                        e.ApproachDistance.HasValue ? ((int)e.ApproachDistance.Value).ToString() : "null",
                        e.ApproachDistanceAutoAdjust.HasValue ? (e.ApproachDistanceAutoAdjust.Value ? "true" : "false") : "null",
                        e.PresenceLeaveEnabled.HasValue ? (e.PresenceLeaveEnabled.Value ? "true" : "false") : "null",
                        ((int)e.PresenceLeaveWaitTime).ToString(),
                        e.PresenceLeaveCameraAssist.HasValue ? (e.PresenceLeaveCameraAssist.Value ? "true" : "false") : "null",
                        e.PresenceLeaveDistance.HasValue ? ((int)e.PresenceLeaveDistance.Value).ToString() : "null",
                        e.PresenceLeaveDistanceAutoAdjust.HasValue ? (e.PresenceLeaveDistanceAutoAdjust.Value ? "true" : "false") : "null",
                        e.VideoAutoPauseResumeEnabled.HasValue ? (e.VideoAutoPauseResumeEnabled.Value ? "true" : "false") : "null",
                        e.FaceIdRegistered.HasValue ? (e.FaceIdRegistered.Value ? "true" : "false") : "null",
                        e.EnabledYogaMode.HasValue ? ((int)e.EnabledYogaMode.Value).ToString() : "null",
                        0);
                    // "StatusUpdated" is passed as the sender, and the constructor's subscription
                    // forwards the JSON to DispatchEvent.
                    StatusUpdated?.Invoke("StatusUpdated", stringData);
                });
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("HumanPresenceDetectionRpcClient StatusUpdated error. " + ex.Message);
            }
        }
    }
}
