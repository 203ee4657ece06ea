/*
 * Keeps the smart gesture state for touchpad, touchscreen and air gesture in one lazily created,
 * process-wide agent. On construction, Initialize checks device support and the UIInstallCheck
 * package rule, then registers the metrics callback. UpdateStatus then reads capabilities from
 * SmartGestureWrapper, restores saved choices from HKCU and starts or stops the gesture monitor.
 * SetFeatureStatus changes one status, writes all three to the registry, re-evaluates the monitor
 * and pushes the value to the wrapper; Reset clears the statuses and Recover re-runs the checks.
 * Capability and status fields are read and written under _updateLock, while _initLock guards
 * creation and the init flag.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Management;
using System.Threading;
using Evritra.ImController.Contracts.SystemManagement.SmartGesture;
using Evritra.VantageService.Utilities.DeviceInformation;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.Addin;

namespace SmartInteractAddin.ContractHandlers.SmartGesture
{
    public class SmartGestureAgent
    {
        /// <summary>
        /// HKCU subkey where the three status values persist between runs; UpdateReg writes it and
        /// UpdateStatus reads it back.
        /// </summary>
        private const string SmartGestureRegPath = @"SOFTWARE\Evritra\VantageService\AddinData\SmartInteractAddin\SmartGesture";

        private const string PadStatusKey = "PadStatus";

        private const string PanelStatusKey = "PanelStatus";

        private const string TofStatusKey = "TofStatus";

        private const string TofCapKey = "TofCap";

        /// <summary>
        /// Capability flags hold 1 only when the wrapper reports the feature and the device also
        /// matched the matching support list, else 0; a status counts only when its capability is
        /// 1.
        /// </summary>
        private int _padCap;

        private int _panelCap;

        private int _tofCap;

        /// <summary>
        /// User on/off choices per feature, 1 meaning on; UpdateStatus forces each to 0 when its
        /// capability is 0.
        /// </summary>
        private int _padStatus;

        private int _panelStatus;

        private int _tofStatus;

        /// <summary>
        /// OR of the three support flags from IsDeviceMatch, so it is 1 when any list matched.
        /// </summary>
        private int _deviceSupport;

        private int _tofSuppport;

        private int _touchpadSupport;

        private int _touchscreenSupport;

        /// <summary>
        /// Result of UIInstallCheck; SetFeatureStatus refuses every change while this is false.
        /// </summary>
        private bool _vantageSatisfied;

        /// <summary>
        /// Static and guarded by _updateLock; true after StartGestureMonitor was called with no
        /// stop since, which keeps repeated starts from happening.
        /// </summary>
        private static bool _monitorRunning = false;

        private static object _updateLock = new object();

        private static object _initLock = new object();

        /// <summary>
        /// True from GetInstance until Uninit; IsInit reports it.
        /// </summary>
        private static bool _initStatus = false;

        /// <summary>
        /// Lazy, so the private constructor, and with it Initialize, runs once, on the first Value
        /// access inside GetInstance.
        /// </summary>
        private static Lazy<SmartGestureAgent> _instance = new Lazy<SmartGestureAgent>(() => new SmartGestureAgent());

        /// <summary>
        /// Holds the delegate passed to MetricsSendRegister so it stays referenced for the agent's
        /// lifetime.
        /// </summary>
        private SmartGestureWrapper.metricsSendDelegate _metricsSendDelegate;

        /// <summary>
        /// Text set by Initialize, Recover and Reset: "Succeed" or the reason for failure; the
        /// responder returns it as ErrorDesc.
        /// </summary>
        public string ErrorDescription { get; private set; }

        private SmartGestureAgent()
        {
            Initialize();
        }

        public static bool IsInit()
        {
            lock (_initLock)
            {
                return _initStatus;
            }
        }

        /// <summary>
        /// Sets the flag before touching Value, so the first call builds the agent, running
        /// Initialize, while holding _initLock; after Uninit the same instance comes back and
        /// Initialize does not run again.
        /// </summary>
        public static SmartGestureAgent GetInstance()
        {
            lock (_initLock)
            {
                _initStatus = true;
                return _instance.Value;
            }
        }
        public static bool GetAliveStatus()
        {
            lock (_updateLock)
            {
                return _monitorRunning;
            }
        }

        /// <summary>
        /// Copies all six values inside one lock so the caller gets a consistent snapshot rather
        /// than a mix of before and after a concurrent SetFeatureStatus.
        /// </summary>
        public void GetFeatureStatus(ref int padCap, ref int panelCap, ref int tofCap, ref int padstatus, ref int panelstatus, ref int tofstatus)
        {
            try
            {
                lock (_updateLock)
                {
                    padCap = this._padCap;
                    panelCap = this._panelCap;
                    tofCap = _tofCap;
                    padstatus = this._padStatus;
                    panelstatus = this._panelStatus;
                    tofstatus = _tofStatus;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("GetFeatureStatus:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns false without any change when no feature matched or the package check failed. A
        /// type outside the three cases changes no field, but still rewrites the registry, rechecks
        /// the monitor and forwards that type to the wrapper.
        /// </summary>
        public bool SetFeatureStatus(int type, int value)
        {
            if (_deviceSupport != 1 || !_vantageSatisfied)
            {
                LogUtil.Logger.Info("Device is not supported or Vantage is not satisfied");
                return false;
            }

            lock (_updateLock)
            {
                switch (type)
                {
                    // PAD
                    case (int)SmartGestureType.SGPAD:
                        {
                            _padStatus = value;
                            break;
                        }
                    // Panel
                    case (int)SmartGestureType.SGPanel:
                        {
                            _panelStatus = value;
                            break;
                        }
                    // Air gesture
                    case (int)SmartGestureType.SGAirGesture:
                        {
                            _tofStatus = value;
                            break;
                        }
                }

                // Persists all three statuses before the monitor decision, so a restart restores
                // this choice.
                UpdateReg();

                // The monitor runs while at least one feature has capability 1 and status 1.
                // Example: padCap 1, pad set to 1 starts it; pad set back to 0 with the other two
                // off stops it.
                if ((_padCap == 1 && _padStatus == 1) || (_panelCap == 1 && _panelStatus == 1) || (_tofCap == 1 && _tofStatus == 1))
                {
                    // start monitor
                    if (!_monitorRunning)
                    {
                        SmartGestureWrapper.StartGestureMonitor();
                        _monitorRunning = true;
                        LogUtil.Logger.Info("Start monitor");
                    }
                }
                else
                {
                    // stop monitor
                    SmartGestureWrapper.StopGestureMonitor();
                    _monitorRunning = false;
                    LogUtil.Logger.Info("Stop monitor");
                }

                // Waits 200 ms after starting or stopping the monitor, still holding the lock,
                // before the new value is pushed.
                Thread.Sleep(200);
                SmartGestureWrapper.UpdateGestureSettings(type, value);
            }
            // Runs after the lock is released.
            CommonRequest.RequestKeepAlive();

            return true;
        }

        /// <summary>
        /// Re-runs the package check and UpdateStatus but not the metrics registration; on an
        /// unsupported device it returns at once and leaves ErrorDescription as it was.
        /// </summary>
        public void Recover()
        {
            if (_deviceSupport != 1)
            {
                return;
            }

            _vantageSatisfied = SmartGestureHelper.UIInstallCheck(SmartGestureHelper.VantageFamilyName);
            if (!_vantageSatisfied)
            {
                LogUtil.Logger.Info("Vantage is not installed or the version is smaller than 3.11");
                ErrorDescription = "Vantage is not installed or the version is smaller than 3.11";
                return;
            }

            UpdateStatus();
            ErrorDescription = "Succeed";
        }

        /// <summary>
        /// Zeroes and persists the statuses, so a later UpdateStatus restores 0 for each feature
        /// from the registry; the monitor stop runs outside the lock.
        /// </summary>
        public void Reset()
        {
            lock (_updateLock)
            {
                _vantageSatisfied = false;
                ErrorDescription = "Vantage is not installed";
                _monitorRunning = false;
                _padStatus = 0;
                _panelStatus = 0;
                _tofStatus = 0;
                UpdateReg();
            }

            SmartGestureWrapper.StopGestureMonitor();
            LogUtil.Logger.Info("Stop monitor");
            CommonRequest.RequestKeepAlive();
        }

        /// <summary>
        /// Only shuts down the wrapper's Tof part and clears the flag; the Lazy instance and its
        /// fields are kept.
        /// </summary>
        public void Uninit()
        {
            lock (_initLock)
            {
                SmartGestureWrapper.UninitTofFusion();
                _initStatus = false;
                LogUtil.Logger.Info("Uninit");
            }
        }
        /// <summary>
        /// Fills capabilities, restores statuses, sets the monitor state and pushes all three
        /// settings to the wrapper; it is called by Initialize and Recover.
        /// </summary>
        private void UpdateStatus()
        {
            lock (_updateLock)
            {
                // Support flags are only ever 0 or 1, so the OR is 1 when either touch list
                // matched.
                if ((_touchpadSupport | _touchscreenSupport) == 1)
                {
                    SmartGestureWrapper.GetTouchCapability(ref _padCap, ref _panelCap);
                }

                if (_tofSuppport == 1)
                {
                    SmartGestureWrapper.GetTofCapability(ref _tofCap);
                }

                // Masks the wrapper's answer with the list result: a wrapper panelCap of 1 with
                // touchscreen support 0 gives 0.
                _padCap = _padCap & _touchpadSupport;
                // For the listed families these zeros are what remains when the registry key is
                // absent; a stored value still overrides them.
                if (SmartGestureHelper.IsYB9())
                {
                    _padStatus = 0;
                    _panelStatus = 0;
                }
                else if (SmartGestureHelper.IsDuet())
                {
                    _panelStatus = 0;
                }
                else if (SmartGestureHelper.IsEINKBook())
                {
                    _panelStatus = 0;
                }
                _panelCap = _panelCap & _touchscreenSupport;

                _tofCap = _tofCap & _tofSuppport;

                LogUtil.Logger.Info(string.Format("get capability:  pad: {0}, panel {1}, tof {2}", _padCap, _panelCap, _tofCap));

                try
                {
                    // OpenSubKey returns null when the key does not exist yet, so the statuses
                    // keep their current values.
                    using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SmartGestureRegPath))
                    {
                        if (key != null)
                        {
                            // The default passed to GetValue is the current field value. The int
                            // cast throws if a stored value is not a DWORD, and is caught below,
                            // so later statuses keep their earlier values.
                            _padStatus = _padCap == 0 ? 0 : (int)key.GetValue(PadStatusKey, _padStatus);
                            _panelStatus = _panelCap == 0 ? 0 : (int)key.GetValue(PanelStatusKey, _panelStatus);
                            _tofStatus = _tofCap == 0 ? 0 : (int)key.GetValue(TofStatusKey, _tofStatus);
                            key.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("get reg value failed:" + ex.Message);
                }

                LogUtil.Logger.Info(string.Format("get status: pad: {0}, panel: {1}, tof: {2}", _padStatus, _panelStatus, _tofStatus));
                if ((_padCap == 1 && _padStatus == 1) || (_panelCap == 1 && _panelStatus == 1) || (_tofCap == 1 && _tofStatus == 1))
                {
                    // start monitor
                    if (!_monitorRunning)
                    {
                        SmartGestureWrapper.StartGestureMonitor();
                        _monitorRunning = true;
                        LogUtil.Logger.Info("Start monitor");
                    }
                }
                else
                {
                    // stop monitor
                    SmartGestureWrapper.StopGestureMonitor();
                    _monitorRunning = false;
                    LogUtil.Logger.Info("Stop monitor");
                }

                // After the same 200 ms wait, all three statuses are pushed, including ones that
                // stayed 0.
                Thread.Sleep(200);
                SmartGestureWrapper.UpdateGestureSettings((int)SmartGestureType.SGPAD, _padStatus);
                SmartGestureWrapper.UpdateGestureSettings((int)SmartGestureType.SGPanel, _panelStatus);
                SmartGestureWrapper.UpdateGestureSettings((int)SmartGestureType.SGAirGesture, _tofStatus);
            }

            CommonRequest.RequestKeepAlive();
        }
        /// <summary>
        /// CreateSubKey opens the key or creates it; the int values are stored as DWORDs. Failures
        /// are only logged.
        /// </summary>
        private void UpdateReg()
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(SmartGestureRegPath))
                {
                    if (key != null)
                    {
                        key.SetValue(PadStatusKey, _padStatus);
                        key.SetValue(PanelStatusKey, _panelStatus);
                        key.SetValue(TofStatusKey, _tofStatus);
                        key.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("update reg failed:" + ex.Message);
            }
        }

        /// <summary>
        /// Callback registered with the wrapper; it maps a gesture command code to an action/result
        /// pair and logs a TaskAction event.
        /// </summary>
        private void SendMetricsData(int type)
        {
            LogUtil.Logger.Info(string.Format("send metrics data: {0}", type));

            string action = "";
            string rst = "";
            switch (type)
            {
                case (int)SG_CMD.AIR_GESTURE_LEFT:
                    action = "airGesture";
                    rst = "left";
                    break;
                case (int)SG_CMD.AIR_GESTURE_RIGHT:
                    action = "airGesture";
                    rst = "right";
                    break;
                case (int)SG_CMD.AIR_GESTURE_DBLCLK:
                    action = "airGesture";
                    rst = "doubleclick";
                    break;
                case (int)SG_CMD.TS_SWIPE_VOLUME_UP_START:
                case (int)SG_CMD.TS_SWIPE_VOLUME_DOWN_START:
                    action = "touchscreen";
                    rst = "volume";
                    break;
                case (int)SG_CMD.TS_SWIPE_BRIGHTNESS_UP_START:
                case (int)SG_CMD.TS_SWIPE_BRIGHTNESS_DOWN_START:
                    action = "touchscreen";
                    rst = "brightness";
                    break;
                case (int)SG_CMD.TP_SWIPE_VOLUME_UP_START:
                case (int)SG_CMD.TP_SWIPE_VOLUME_DOWN_START:
                    action = "touchpad";
                    rst = "volume";
                    break;
                case (int)SG_CMD.TP_SWIPE_BRIGHTNESS_UP_START:
                case (int)SG_CMD.TP_SWIPE_BRIGHTNESS_DOWN_START:
                    action = "touchpad";
                    rst = "brightness";
                    break;
                // END codes, and any code not listed, leave action and result empty, yet the event
                // is still logged with them.
                case (int)SG_CMD.TS_SWIPE_VOLUME_UP_END:
                case (int)SG_CMD.TS_SWIPE_VOLUME_DOWN_END:
                case (int)SG_CMD.TS_SWIPE_BRIGHTNESS_UP_END:
                case (int)SG_CMD.TS_SWIPE_BRIGHTNESS_DOWN_END:
                case (int)SG_CMD.TP_SWIPE_VOLUME_UP_END:
                case (int)SG_CMD.TP_SWIPE_VOLUME_DOWN_END:
                case (int)SG_CMD.TP_SWIPE_BRIGHTNESS_UP_END:
                case (int)SG_CMD.TP_SWIPE_BRIGHTNESS_DOWN_END:
                    break;
            }

            // f_3, f_5 and f_6 are fixed; only f_1 and f_2 vary with the command.
            var data = new
            {
                scene = "SmartGesture",
                eventName = "event",
                f_1 = action,
                f_2 = rst,
                f_3 = "0",
                f_5 = "null",
                f_6 = "0"
            };
            EventLogger.Instance.Log("TaskAction", data);
        }

        /// <summary>
        /// Each check stops at the first failure and records why in ErrorDescription; only when
        /// both pass are the callback registered and the status loaded.
        /// </summary>
        private void Initialize()
        {

            SmartGestureHelper.IsDeviceMatch(ref _touchpadSupport, ref _touchscreenSupport, ref _tofSuppport);
            _deviceSupport = _touchpadSupport | _touchscreenSupport | _tofSuppport;
            if (_deviceSupport != 1)
            {
                LogUtil.Logger.Info("Device is not supported");
                ErrorDescription = "Device is not supported";
                return;
            }

            _vantageSatisfied = SmartGestureHelper.UIInstallCheck(SmartGestureHelper.VantageFamilyName);
            if (!_vantageSatisfied)
            {
                LogUtil.Logger.Info("Vantage is not installed or the version is smaller than 3.11");
                ErrorDescription = "Vantage is not installed or the version is smaller than 3.11";
                return;
            }

            _metricsSendDelegate = SendMetricsData;
            SmartGestureWrapper.MetricsSendRegister(_metricsSendDelegate);
            UpdateStatus();
            ErrorDescription = "Succeed";
        }
    }
}
