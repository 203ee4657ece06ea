/*
 * Connects the CleanSound hardware wrapper to the contract layer. It reads effect mode, device
 * type and ability bits from CleanSoundControl, turns them into key/value setting lists, and keeps
 * a small state machine for speaker versus headphone. Hardware events enter through
 * HandleDeviceChanged and HandleModeChanged, which switch modes on plug and unplug, fire the
 * SettingChanged EventHub event and set m_hNotify so a pending GetAudioProfileStateChange call
 * pushes fresh state. _isOptimizationWorking, _previousMode and _currentHeadphoneMode are mirrored
 * into the registry and read back in the constructor, so they survive a service restart.
 * SetActiveProfileInternal files each mode it sets under the headphone or internal slot according
 * to _isOptimizationWorking, so that flag must be set before it is called. A separate heartbeat
 * loop holds a UI connection open until SetConnectionFlag(true) or a cancelled callback ends it.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using MultimediaAddin.PayloadTypes;
using MultimediaAddin.PayloadTypes.CleanSound;
using System;
using System.Collections.Generic;
using System.Threading;

namespace MultimediaAddin.ContractHandlers.CleanSound
{
    class CleanSoundAPIControl
    {
        #region singleton
        private static readonly object _syncRoot = new object();
        private static CleanSoundAPIControl _instance;

        public static CleanSoundAPIControl Instance
        {
            get
            {
                // Every access takes the lock, so only one instance is built even when several
                // threads ask first; the constructor runs inside this lock.
                lock (_syncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new CleanSoundAPIControl();
                    }

                    return _instance;
                }
            }
        }

        #endregion

        #region fields

        /// <summary>
        /// Registry subkey holding previousMode, currentHeadphoneMode, isOptimizationWorking (as
        /// the strings "True"/"False") and ActiveProfile (a DWORD mode number).
        /// </summary>
        private const string CleanSoundRegPath = "Software\\Evritra\\VantageService\\AddinData\\MultimediaAddin\\CleanSound";

        /// <summary>
        /// Shared hardware wrapper; mode, device type and ability are read live from it on each
        /// call.
        /// </summary>
        private readonly CleanSoundControl _hw;
        /// <summary>
        /// Fixed at construction; when false no hardware events are subscribed, so the device and
        /// mode handlers never run and the read-only contract methods report ability 0 and device
        /// type -1.
        /// </summary>
        private readonly bool _isSupported;

        // tracks what deviceType we last reported to UI; 1=internal speaker, 2=headphone
        private int _lastReportedDeviceType = 1;

        // Connection pattern fields
        private static int _connectionStatus = -1;
        /// <summary>
        /// Guards _connectionStatus, which is -1 before any connection, 0 while
        /// GetCleanSoundConnection is looping and 1 once SetConnectionFlag(true) asks the loop to
        /// end.
        /// </summary>
        private static readonly object _lockConnection = new object();

        // remembers what the default mode was before headphone connect
        private string _previousMode = string.Empty;

        // tracks whether the APO is actively pushing the user's preferred mode into hardware (true after headphone connect).
        private bool _isOptimizationWorking;

        // tracks whether the current VoIP active state was driven by a VOIP/VOICE Source event 
        private bool _isVoiceSet;

        // tracks the last internal speaker mode.
        private string _currentInternalMode = CleanSoundMode.NumberToName[CleanSoundMode.Music];

        // tracks the last headphone mode captured while APO is active.
        private string _currentHeadphoneMode = "Headphone";

        // previous device ability, to correctly parse new API states
        private int _prevAbility = -1;

        /// <summary>
        /// Auto-reset handle created by each GetAudioProfileStateChange call and set by
        /// SignalNotify; while it is null, signalling does nothing.
        /// </summary>
        public EventWaitHandle m_hNotify;

        /// <summary>
        /// When supported, persisted state is restored first and hardware events are subscribed
        /// last, so the handlers never run against half-initialized fields.
        /// </summary>
        private CleanSoundAPIControl()
        {
            _hw = CleanSoundControl.Instance;
            _isSupported = _hw.IsSupported();

            if (_isSupported)
            {
                _previousMode = CommonRequest.ReadRegString(
                    CleanSoundRegPath, "previousMode");

                string savedHeadphone = CommonRequest.ReadRegString(
                    CleanSoundRegPath, "currentHeadphoneMode");
                if (!string.IsNullOrEmpty(savedHeadphone))
                {
                    _currentHeadphoneMode = savedHeadphone;
                }

                string optFlag = CommonRequest.ReadRegString(
                    CleanSoundRegPath, "isOptimizationWorking");
                // Only a case-insensitive "True" turns the flag on; a missing or different value
                // leaves it false.
                _isOptimizationWorking = string.Equals(optFlag, "True", StringComparison.OrdinalIgnoreCase);

                // Guard (headphone-on-cold-boot): if the registry claims APO mode is on but
                // the internal speaker is active with a usable ability, the flag is stale
                // — headphone was disconnected before this service session started. Correct
                // the flag now so GetAudioProfileState reports VoIPStatus=false.
                if (_isOptimizationWorking && _hw.GetDeviceType() == 1 && _hw.GetAbility() > 0)
                {
                    _isOptimizationWorking = false;
                    CommonRequest.WriteRegString(
                        CleanSoundRegPath,
                        "isOptimizationWorking", "False");
                }

                // If headphone mode survived the restart, start as already reporting a headphone,
                // so the first headphone event does not re-run CallbackOptimization(1) and
                // overwrite the saved previousMode.
                if (_isOptimizationWorking)
                {
                    _lastReportedDeviceType = 2;
                }

                // Seeds the internal mode from hardware only for a positive number the table
                // knows; 0 (Off), negative or unknown values keep Music.
                int startMode = _hw.GetEffectMode();
                if (startMode > 0 && CleanSoundMode.NumberToName.TryGetValue(startMode, out string startModeName))
                {
                    _currentInternalMode = startModeName;
                }

                // Baseline for the legacy-headphone test in HandleDeviceChanged, which compares
                // against the ability seen before each event.
                _prevAbility = _hw.GetAbility();
                _hw.OnDeviceChanged += HandleDeviceChanged;
                _hw.OnModeChanged += HandleModeChanged;
                LogUtil.Logger.Info("CleanSound: CleanSoundAPIControl initialized, isSupported=true");
            }
            else
            {
                LogUtil.Logger.Info("CleanSound: CleanSoundAPIControl initialized, isSupported=false");
            }
        }

        #endregion

        #region device change handler

        /// <summary>
        /// Classifies the render device and reports only real transitions: _lastReportedDeviceType
        /// holds the last state sent, so repeated events for the same device fire nothing. A
        /// transition first switches modes through CallbackOptimization and then fires the
        /// "0,&lt;type&gt;" event. SignalNotify runs after the try block, so listeners are woken
        /// even for ignored or failed events.
        /// </summary>
        private void HandleDeviceChanged()
        {
            LogUtil.Logger.Info("CleanSound: HandleDeviceChanged (render side)");
            try
            {
                // Signals for a device event:
                //   • deviceType 1 with ability > 0          – internal speaker
                //   • deviceType 2, 3 or 4                   – headphone / external device
                //   • deviceType <= 0, ability = 0 and previous ability > 0 – treated as headphone
                // Any other combination is a transient state and is ignored until a stable event arrives.
                int deviceType = _hw.GetDeviceType();
                int ability = _hw.GetAbility();
                LogUtil.Logger.Info($"CleanSound: render deviceType={deviceType}, ability=0x{ability:X}");

                // deviceType 1 with ability 0 is neither internal nor headphone, so it falls
                // through to the transient branch.
                bool isInternal = deviceType == 1 && ability > 0;

                bool isHpType = deviceType == 2
                             || deviceType == 3
                             || deviceType == 4;

                // Example: ability 0x1F before, then an event with deviceType 0 and ability 0
                // counts as a headphone; a second identical event sees previous ability 0 and is
                // transient, since _prevAbility is updated on every event, transient ones
                // included.
                bool isLegacyHp = deviceType <= 0 && ability == 0 && _prevAbility > 0;

                // Update prevAbility and perform state transition
                _prevAbility = ability;

                if (isHpType || isLegacyHp)
                {
                    // Modes are switched before the event is fired, so a UI reacting to "0,2"
                    // already reads the headphone mode.
                    if (_lastReportedDeviceType != 2)
                    {
                        _lastReportedDeviceType = 2;
                        CallbackOptimization(1); // → to headphone
                        NotifyStateChanged("0,2");
                        LogUtil.Logger.Info("CleanSound: headphone detected, reported deviceType=2");
                    }
                }
                else if (isInternal)
                {
                    if (_lastReportedDeviceType != 1)
                    {
                        _lastReportedDeviceType = 1;
                        CallbackOptimization(0); // → to speaker
                        NotifyStateChanged("0,1");
                        LogUtil.Logger.Info("CleanSound: internal speaker detected, reported deviceType=1");
                    }
                }
                else
                {
                    // Transient state. Ignore until stable event arrives.
                    LogUtil.Logger.Info($"CleanSound: transient state ignored, lastReported={_lastReportedDeviceType}");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CleanSound: HandleDeviceChanged ex: " + ex.Message);
            }

            SignalNotify();
        }

        /// <summary>
        /// Handles mode changes made outside this class and files the new mode under the internal
        /// or headphone slot according to the device type read now. Device types other than 1 to 4
        /// store nothing but still fire the "1,&lt;mode&gt;" event; if the effect mode cannot be
        /// read the payload is "1," with an empty mode.
        /// </summary>
        private void HandleModeChanged()
        {
            LogUtil.Logger.Info("CleanSound: HandleModeChanged – external mode change detected");

            // While APO is active and no device type is available, suppress the mode echo.
            int deviceType = _hw.GetDeviceType();
            // With no device type while headphone mode is on, the change is dropped entirely: no
            // stored mode, no event and no signal.
            if (deviceType <= 0 && _isOptimizationWorking)
            {
                LogUtil.Logger.Info("CleanSound: HandleModeChanged – suppressed (headphone active, APO unavailable)");
                return;
            }

            string mode = GetActiveProfile();
            if (!string.IsNullOrEmpty(mode))
            {
                // The internal speaker updates the stored internal mode (except Headphone);
                // headphone-type devices update the stored headphone mode.
                if (deviceType == 1
                    && !string.Equals(mode, CleanSoundMode.NumberToName[CleanSoundMode.Headphone], StringComparison.OrdinalIgnoreCase))
                {
                    // Keeping Headphone out means _previousMode, copied from this field on
                    // plug-in, is never set to Headphone by this path.
                    _currentInternalMode = mode;
                }
                else if (deviceType == 2
                    || deviceType == 3
                    || deviceType == 4)
                {
                    // Persisted at once so the headphone choice survives a restart.
                    _currentHeadphoneMode = mode;
                    CommonRequest.WriteRegString(CleanSoundRegPath, "currentHeadphoneMode", _currentHeadphoneMode);
                }
            }

            NotifyStateChanged("1," + mode);
            SignalNotify();
        }

        #endregion

        #region helpers for optimization layer

        // value: 1 = headphone connected, 0 = internal speaker
        private void CallbackOptimization(int value)
        {
            // Order matters in both branches: _isOptimizationWorking changes before
            // SetActiveProfileInternal runs, because that method files the mode it sets under the
            // headphone slot when the flag is true and under the internal slot when it is false.
            if (value == 1)
            {
                _isVoiceSet = false;
                _isOptimizationWorking = true;

                CommonRequest.WriteRegString(CleanSoundRegPath, "isOptimizationWorking", "True");

                // save current internal mode so we can restore on unplug
                _previousMode = !string.IsNullOrEmpty(_currentInternalMode) ? _currentInternalMode : CleanSoundMode.NumberToName[CleanSoundMode.Music];
                CommonRequest.WriteRegString(CleanSoundRegPath, "previousMode", _previousMode);

                // With ability 0 the hardware is left alone; BuildStateResponse then reports the
                // stored headphone mode while no device type is available.
                int currentAbility = _hw.GetAbility();
                if (currentAbility > 0)
                {
                    string targetHeadphone = !string.IsNullOrEmpty(_currentHeadphoneMode) ? _currentHeadphoneMode : "Headphone";
                    SetActiveProfileInternal(targetHeadphone);
                }

                LogUtil.Logger.Info($"CleanSound: headset plugged -> {_currentHeadphoneMode}; savedPrev={_previousMode}, ability=0x{currentAbility:X}");
            }
            else if (value == 0)
            {
                // Unplug is acted on once per plug-in; a speaker event with no prior headphone
                // state leaves modes untouched.
                if (!_isOptimizationWorking)
                {
                    return;
                }

                // Persist the user's preferred headphone mode for next time
                CommonRequest.WriteRegString(CleanSoundRegPath, "currentHeadphoneMode", _currentHeadphoneMode);

                _isOptimizationWorking = false;
                CommonRequest.WriteRegString(CleanSoundRegPath, "isOptimizationWorking", "False");

                // restore to internal mode directly
                string restoreTo = string.IsNullOrEmpty(_previousMode) ? CleanSoundMode.NumberToName[CleanSoundMode.Music] : _previousMode;
                // The flag is already false, so the restored mode becomes the tracked internal
                // mode. Example: Movie on the speaker, plug in (previousMode saved as Movie,
                // Headphone set), unplug restores Movie.
                SetActiveProfileInternal(restoreTo);

                LogUtil.Logger.Info($"CleanSound: headset unplugged -> restoredTo={restoreTo}, savedHeadphone={_currentHeadphoneMode}");
            }
        }

        /// <summary>
        /// Wakes a waiting GetAudioProfileStateChange loop; an exception from the handle is logged,
        /// not thrown.
        /// </summary>
        private void SignalNotify()
        {
            try { m_hNotify?.Set(); }
            catch (Exception ex) { LogUtil.Logger.Error("CleanSound: SignalNotify: " + ex.Message); }
        }

        /// <summary>
        /// Fires EventHub event "SystemManagement.CleanSound.SettingChanged".
        /// Payload format: "0,<deviceType>" for speaker/headphone change, "1,<mode>" for mode change.
        /// </summary>
        private void NotifyStateChanged(string eventArgs)
        {
            try
            {
                // Failures are only logged, so a hardware handler carries on even if EventHub
                // cannot deliver.
                EventHelper.FireCustomEvent(new Event
                {
                    Name = "SystemManagement.CleanSound.SettingChanged",
                    EventArgs = eventArgs
                });
                LogUtil.Logger.Info("CleanSound: NotifyStateChanged fired, args=" + eventArgs);
            }
            catch (Exception ex) { LogUtil.Logger.Error("CleanSound: NotifyStateChanged: " + ex.Message); }
        }

        #endregion

        #region mode helpers

        /// <summary>
        /// Returns the mode name of the currently active effect.
        /// </summary>
        public string GetActiveProfile()
        {
            // Negative readings and numbers missing from NumberToName both give an empty string,
            // never null.
            int val = _hw.GetEffectMode();
            if (val < 0) return string.Empty;
            CleanSoundMode.NumberToName.TryGetValue(val, out string modeName);
            return modeName ?? string.Empty;
        }

        /// <summary>
        /// Internal setter.
        /// </summary>
        private int SetActiveProfileInternal(string modeName)
        {
            // Lookup is case-insensitive and accepts the aliases in NameToNumber; an unknown name
            // returns 0 without touching hardware.
            if (!CleanSoundMode.NameToNumber.TryGetValue(modeName, out int modeNum))
            {
                LogUtil.Logger.Error("CleanSound: unknown mode name: " + modeName);
                return 0; // false
            }

            // Return codes: 1 for success or a deferred headphone mode, 0 for failure.
            bool ok = _hw.SetEffectMode(modeNum);
            if (ok)
            {
                CommonRequest.WriteRegDword(CleanSoundRegPath, "ActiveProfile", modeNum);
                // The name is stored exactly as given, so an alias such as "Game" can be kept; it
                // still maps back through NameToNumber.
                if (_isOptimizationWorking)
                {
                    // APO is intercepting: record the mode the user selected on external device.
                    _currentHeadphoneMode = modeName;
                    CommonRequest.WriteRegString(CleanSoundRegPath, "currentHeadphoneMode", _currentHeadphoneMode);
                }
                else
                {
                    // AP is controlling directly the internal device; track it as the internal speaker mode.
                    _currentInternalMode = modeName;
                }
            }
            else if (_isOptimizationWorking && _hw.GetAbility() == 0)
            {
                // APO is active, but hardware is not controllable right now.
                // Record target as preferred external mode.
                _currentHeadphoneMode = modeName;
                CommonRequest.WriteRegString(CleanSoundRegPath, "currentHeadphoneMode", _currentHeadphoneMode);
                // Example: headphone mode on, ability 0, SetEffectMode fails for "Movie": Movie is
                // stored as the headphone mode and 1 is returned, so the caller sees success.
                return 1;
            }
            return ok ? 1 : 0;
        }

    #endregion

    #region contract handlers

    /// <summary>
    /// Reports support, supported modes from the ability bits, device type and default render
    /// device name. Example: ability 0x0B (bits 1, 2 and 8) lists "Music,Movie,Voip". When
    /// unsupported, ability 0 and device type -1 are reported, since _isOptimizationWorking is only
    /// set when supported.
    /// </summary>
    public Response GetCapability(string payload, Action<Response> reportProgress)
        {
            var resp = new CleanSoundSettingsResponse { SettingList = { new SettingList() } };

            int rawAbility = _isSupported ? _hw.GetAbility() : 0;
            var modes = new List<string>();
            if ((rawAbility & CleanSoundMode.BitMusic) != 0) modes.Add("Music");
            if ((rawAbility & CleanSoundMode.BitMovie) != 0) modes.Add("Movie");
            if ((rawAbility & CleanSoundMode.BitGaming) != 0) modes.Add("Games");
            if ((rawAbility & CleanSoundMode.BitMeeting) != 0) modes.Add("Voip");
            if ((rawAbility & CleanSoundMode.BitHeadphone) != 0) modes.Add("Headphone");

            resp.SettingList[0].Setting.Add(new Setting { Key = "IsCleanSoundSupported", Value = _isSupported ? "True" : "False" });
            resp.SettingList[0].Setting.Add(new Setting { Key = "SupportedModes", Value = string.Join(",", modes) });
            
            // DeviceType: 1=internal speaker, 2=headphone
            int rawType = _isSupported ? _hw.GetDeviceType() : -1;
            // Same substitution as BuildStateResponse: no device type while headphone mode is on
            // reports 2.
            int deviceType = (rawType <= 0 && _isOptimizationWorking) ? 2 : rawType;
            resp.SettingList[0].Setting.Add(new Setting { Key = "DeviceType", Value = deviceType.ToString() });
            resp.SettingList[0].Setting.Add(new Setting { Key = "SpeakerDeviceName", Value = GetDefaultRenderDeviceName() });

            return MakeResponse(resp.ToJson());
        }

    public Response GetAudioProfileState(string payload, Action<Response> reportProgress)
        {
            return BuildStateResponse();
        }

        /// <summary>
        /// Long-poll subscription: each m_hNotify signal sends a CALLBACK state through
        /// reportProgress until Duration elapses, then an empty OUTPUT response ends the call.
        /// Without a callback it returns null at once. Any exception, including one from
        /// reportProgress, also ends it with the empty response.
        /// </summary>
        public Response GetAudioProfileStateChange(string payload, Action<Response> reportProgress)
        {
            Response result = null;

            if (reportProgress == null) return result;

            try
            {
                // Parse optional Duration from request payload; default 3 minutes.
                TimeSpan duration = TimeSpan.FromMinutes(3);
                if (!string.IsNullOrEmpty(payload))
                {
                    try
                    {
                        var req = Evritra.VantageService.Utilities.SerializeUtil.Serialization<CleanSoundSettingsRequest>.FromJson(payload);
                        if (req?.SettingList?.Count > 0)
                        {
                            var durSetting = req.SettingList[0].Setting
                                ?.Find(s => s.Key == "Duration");
                            // Duration uses TimeSpan text, e.g. "00:10:00" for ten minutes.
                            // TryParse writes its out value even on failure, so an unreadable
                            // value sets duration to zero and the wait ends at once; a missing key
                            // keeps three minutes.
                            if (durSetting != null)
                                TimeSpan.TryParse(durSetting.Value, out duration);
                        }
                    }
                    catch { /* use default */ }
                }

                // Each call assigns a new handle to the shared field, so SignalNotify wakes only
                // the latest subscription.
                m_hNotify = new EventWaitHandle(false, EventResetMode.AutoReset);

                using (m_hNotify)
                using (var cts = new CancellationTokenSource(duration))
                {
                    // WaitAny returns the lowest signalled index, so 0 means a state change and 1
                    // means the duration ran out.
                    WaitHandle[] waitHandles = { m_hNotify, cts.Token.WaitHandle };
                    while (true)
                    {
                        // Auto-reset means several signals before this wait collapse into a single
                        // callback.
                        int idx = WaitHandle.WaitAny(waitHandles);
                        LogUtil.Logger.Info($"CleanSound: GetAudioProfileStateChange event idx={idx}");
                        if (idx != 0) break; // cancelled or timed out
                        result = BuildStateResponse(ResponseType.CALLBACK);
                        reportProgress(result);
                    }
                    result = MakeResponse(string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CleanSound: GetAudioProfileStateChange: " + ex.Message);
                result = MakeResponse(string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Applies CurrentAudioProfile and tracks whether a VOICE source chose Voip. The payload
        /// ErrorCode is SetActiveProfileInternal's result: 1 success, 0 failure, or -1 when no
        /// CurrentAudioProfile key arrived or parsing threw. The reply echoes the mode read back
        /// from hardware, which can differ from the request when the change was deferred.
        /// </summary>
        public Response SetAudioProfileState(string payload, Action<Response> reportProgress)
        {
            var resp = new CleanSoundSettingsResponse();
            resp.SettingList.Add(new SettingList());

            int errCode = -1;
            try
            {
                if (!string.IsNullOrEmpty(payload))
                {
                    var req = SerializeUtil.Serialization<CleanSoundSettingsRequest>.FromJson(payload);
                    if (req?.SettingList?.Count > 0)
                    {
                        if (req.SettingList[0].Setting?.Count > 0)
                        {
                            bool isVoiceSource = false;
                            string targetMode = string.Empty;
                            // If CurrentAudioProfile appears more than once, each is applied in
                            // turn and the last one decides errCode and targetMode.
                            foreach (var s in req.SettingList[0].Setting)
                            {
                                switch (s.Key)
                                {
                                    case "CurrentAudioProfile":
                                        errCode = SetActiveProfileInternal(s.Value);
                                        targetMode = s.Value;
                                        break;
                                    case "Source":
                                        if (string.Equals(s.Value, "VOICE", StringComparison.OrdinalIgnoreCase))
                                        {
                                            isVoiceSource = true;
                                        }
                                        break;
                                }
                            }

                            // Only the literal name "Voip" counts; "Meeting" sets the same mode
                            // number but clears _isVoiceSet. Without a CurrentAudioProfile key the
                            // flag keeps its value.
                            if (isVoiceSource && string.Equals(targetMode, "Voip", StringComparison.OrdinalIgnoreCase))
                            {
                                _isVoiceSet = true;
                            }
                            else if (!string.IsNullOrEmpty(targetMode))
                            {
                                _isVoiceSet = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { LogUtil.Logger.Error("CleanSound: SetAudioProfileState: " + ex.Message); }

            resp.SettingList[0].Setting.Add(new Setting { Key = "ErrorCode", Value = errCode.ToString() });
            resp.SettingList[0].Setting.Add(new Setting { Key = "IsAudioProfileEnabled", Value = "True" });
            resp.SettingList[0].Setting.Add(new Setting { Key = "CurrentAudioProfile", Value = GetActiveProfile() });
            return MakeResponse(resp.ToJson());
        }

        // ---- shared response builder ----

    private Response BuildStateResponse(ResponseType type = ResponseType.OUTPUT)
        {
            // Shared state payload for GetAudioProfileState and every change callback.
            var resp = new CleanSoundSettingsResponse { SettingList = { new SettingList() } };

            int modeNum = _isSupported ? _hw.GetEffectMode() : CleanSoundMode.Off;
            // Enabled means a readable mode other than Off.
            bool enabled = _isSupported && modeNum != CleanSoundMode.Off && modeNum >= 0;

            int ability = _isSupported ? _hw.GetAbility() : 0;
            int rawDeviceType = _isSupported ? _hw.GetDeviceType() : -1;
            int deviceType;

            // If no device type is available while APO is active, use the
            // _isOptimizationWorking flag to report the headphone state and mode.
            if (rawDeviceType <= 0 && _isOptimizationWorking)
            {
                // Example: device type -1, headphone mode on, stored "Movie": the reply shows type
                // 2, CurrentAudioProfile Movie and enabled True, whatever hardware reports. An
                // unknown stored name falls back to Headphone.
                deviceType = 2;
                if (CleanSoundMode.NameToNumber.TryGetValue(_currentHeadphoneMode, out int m))
                    modeNum = m;
                else
                    modeNum = CleanSoundMode.Headphone;

                enabled = modeNum != CleanSoundMode.Off;
            }
            else
            {
                deviceType = rawDeviceType;
            }

            // Current mode name
            string modeName = string.Empty;
            // Negative or unknown numbers leave modeName empty or null; the null becomes an empty
            // string below.
            if (modeNum >= 0)
                CleanSoundMode.NumberToName.TryGetValue(modeNum, out modeName);

            // Supported modes from device ability bits
            var modes = new List<string>();
            // SupportedModes always follows live ability bits, so it is empty at ability 0 even
            // while a headphone mode is reported.
            if ((ability & CleanSoundMode.BitMusic) != 0) modes.Add("Music");
            if ((ability & CleanSoundMode.BitMovie) != 0) modes.Add("Movie");
            if ((ability & CleanSoundMode.BitGaming) != 0) modes.Add("Games");
            if ((ability & CleanSoundMode.BitMeeting) != 0) modes.Add("Voip");
            if ((ability & CleanSoundMode.BitHeadphone) != 0) modes.Add("Headphone");

            resp.SettingList[0].Setting.Add(new Setting { Key = "IsAudioProfileEnabled", Value = enabled ? "True" : "False" });
            resp.SettingList[0].Setting.Add(new Setting { Key = "CurrentAudioProfile", Value = modeName ?? string.Empty });
            // VoIPStatus mirrors the headphone-mode flag, not the current mode.
            resp.SettingList[0].Setting.Add(new Setting { Key = "VoIPStatus", Value = _isOptimizationWorking ? "True" : "False" });
            resp.SettingList[0].Setting.Add(new Setting { Key = "SupportedModes", Value = string.Join(",", modes) });
            resp.SettingList[0].Setting.Add(new Setting { Key = "DeviceType", Value = deviceType.ToString() });
            resp.SettingList[0].Setting.Add(new Setting { Key = "SpeakerDeviceName", Value = GetDefaultRenderDeviceName() });

            return MakeResponse(resp.ToJson(), type);
        }

    #endregion

    #region CleanSound Connection Command handler

    /// <summary>
    /// True asks a running GetCleanSoundConnection loop to stop; false marks a connection as
    /// running.
    /// </summary>
    public void SetConnectionFlag(bool isExitUwp)
        {
            lock (_lockConnection)
            {
                _connectionStatus = isExitUwp ? 1 : 0;
            }
        }

        private bool IsInitConnection()
        {
            lock (_lockConnection)
            {
                return _connectionStatus != -1;
            }
        }

        private bool IsExitConnection()
        {
            lock (_lockConnection)
            {
                return _connectionStatus == 1;
            }
        }

        /// <summary>
        /// Heartbeat loop holding the request open, sending a CALLBACK every five seconds until
        /// SetConnectionFlag(true) or reportProgress throws OperationCanceledException. Any status
        /// other than -1 returns at once, including a 1 left by an earlier exit; only the cancel
        /// path resets the status to -1.
        /// </summary>
        public Response GetCleanSoundConnection(string payload, Action<Response> reportProgress)
        {
            LogUtil.Logger.Info("CleanSoundConnection begin");
            if (IsInitConnection())
            {
                return new Response
                {
                    Type = ResponseType.OUTPUT,
                    Payload = "CleanSoundConnection is already init"
                };
            }

            // Claims the connection so later calls take the early return.
            SetConnectionFlag(false);

            int count = 1;

            while (true)
            {
                if (IsExitConnection())
                {
                    LogUtil.Logger.Info("CleanSoundConnection request canceled by UI exit");
                    break;
                }

                // Exit is checked before sleeping, so an exit set during the sleep still lets one
                // more heartbeat go out.
                Thread.Sleep(5000);

                LogUtil.Logger.Info($"CleanSoundConnection heartbeat #{count}");

                try
                {
                    // count++ sits in the argument, which ?.Invoke skips for a null callback; then
                    // count stays 1 and the result reads "Final result: 1". Otherwise it rises
                    // even when the callback throws: two heartbeats and a cancelled third give
                    // "Final result: 4".
                    reportProgress?.Invoke(new Response { Type = ResponseType.CALLBACK, Payload = $"Current progress {count++}" });
                }
                catch (OperationCanceledException)
                {
                    LogUtil.Logger.Info("CleanSoundConnection request canceled by callback");
                    // Resets only if still running, so an exit requested meanwhile is kept.
                    lock (_lockConnection)
                    {
                        if (_connectionStatus == 0) _connectionStatus = -1;
                    }
                    break;
                }
            }

            LogUtil.Logger.Info("CleanSoundConnection exit");

            return new Response
            {
                Type = ResponseType.OUTPUT,
                Payload = $"Final result: {count}"
            };
        }

        #endregion

        #region session handler

        /// <summary>
        /// Reset the active audio profile back to its factory-default mode.
        /// Returns errorCode 0 on success, -1 on failure.
        /// </summary>
        public Response ResetAudioProfile(string payload, Action<Response> reportProgress)
        {
            var resp = new CleanSoundSettingsResponse();
            resp.SettingList.Add(new SettingList());

            int errCode = -1;
            string modeName = string.Empty;

            try
            {
                // When unsupported nothing runs and the reply carries ErrorCode -1 with an empty
                // mode.
                if (_isSupported)
                {
                    // In headphone mode the reset result is filed as the headphone mode and
                    // persisted; otherwise as the internal mode, which is not persisted.
                    if (_isOptimizationWorking)
                    {
                        // When the hardware is not controllable, treat this as a logical success.
                        if (_hw.GetAbility() > 0)
                        {
                            bool ok = _hw.Reset();
                            errCode = ok ? 1 : 0;
                            if (ok)
                            {
                                int effectMode = _hw.GetEffectMode();
                                if (effectMode >= 0)
                                    CleanSoundMode.NumberToName.TryGetValue(effectMode, out modeName);
                            }
                        }
                        else
                        {
                            // Ability 0: hardware is left as is, Headphone is recorded below and
                            // the call counts as success.
                            errCode = 1;
                        }

                        // A failed reset also reaches here, so the stored mode falls back to
                        // Headphone even though ErrorCode reports -1.
                        if (string.IsNullOrEmpty(modeName))
                            modeName = CleanSoundMode.NumberToName[CleanSoundMode.Headphone];

                        _currentHeadphoneMode = modeName;
                        CommonRequest.WriteRegString(CleanSoundRegPath, "currentHeadphoneMode", _currentHeadphoneMode);
                    }
                    else
                    {
                        bool ok = _hw.Reset();
                        errCode = ok ? 1 : 0;
                        if (ok)
                        {
                            int effectMode = _hw.GetEffectMode();
                            if (effectMode >= 0)
                                CleanSoundMode.NumberToName.TryGetValue(effectMode, out modeName);
                        }

                        // Same fallback for the speaker, using Music.
                        if (string.IsNullOrEmpty(modeName))
                            modeName = CleanSoundMode.NumberToName[CleanSoundMode.Music];

                        _currentInternalMode = modeName;
                    }

                    // Wakes listeners even after a failed reset, so they reread live state.
                    SignalNotify();
                    LogUtil.Logger.Info("CleanSound: ResetAudioProfile -> " + modeName);
                }
            }
            catch (Exception ex) { LogUtil.Logger.Error("CleanSound: ResetAudioProfile: " + ex.Message); }

            // Internal codes 1/0 become 0/-1 in the payload; the Response's own ErrorCode stays 0.
            resp.SettingList[0].Setting.Add(new Setting { Key = "ErrorCode", Value = errCode == 1 ? "0" : "-1" });
            resp.SettingList[0].Setting.Add(new Setting { Key = "CurrentAudioProfile", Value = modeName ?? string.Empty });
            return MakeResponse(resp.ToJson());
        }

        /// <summary>
        /// Restore the system-wide effect mode to Music.
        /// </summary>
        public void RestoreDefaultMode()
        {
            try
            {
                if (!_isSupported) return;

                // Goes through the normal setter, so in headphone mode Music becomes the stored
                // headphone mode rather than the internal one.
                SetActiveProfileInternal(CleanSoundMode.NumberToName[CleanSoundMode.Music]);
                LogUtil.Logger.Info($"CleanSound: RestoreDefaultMode -> {CleanSoundMode.NumberToName[CleanSoundMode.Music]}");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CleanSound: RestoreDefaultMode: " + ex.Message);
            }
        }

        #endregion

        #region utilities

        /// <summary>
        /// Returns the friendly name of the current default render (speaker) device
        /// e.g. "Speakers (MEI000E Audio)"
        /// </summary>
        private static string GetDefaultRenderDeviceName()
        {
            try
            {
                // A new enumerator per call asks for the default console render endpoint; any
                // failure or missing device gives an empty name.
                var enumerator = new CoreAudioApi.MMDeviceEnumerator();
                var device = enumerator.GetDefaultAudioEndpoint(
                    CoreAudioApi.EDataFlow.eRender,
                    CoreAudioApi.ERole.eConsole);
                if (device != null)
                {
                    string name = device.DeviceFriendlyName;
                    LogUtil.Logger.Info($"CleanSound: render device name = {name}");
                    return name ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("CleanSound: GetDefaultRenderDeviceName: " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Every caller here passes only payload and type, so Response.ErrorCode is always 0 and
        /// ErrorDesc "Succeed"; the outcome lives in the payload's ErrorCode setting where one is
        /// added.
        /// </summary>
        private static Response MakeResponse(string payload,
            ResponseType type = ResponseType.OUTPUT,
            int errorCode = 0,
            string error = "") => new Response
            {
                ErrorCode = errorCode,
                ErrorDesc = string.IsNullOrEmpty(error) ? "Succeed" : error,
                Payload   = payload,
                Type      = type
            };
        #endregion
    }
}
