/*
 * Drives one shared object that keeps the display's color temperature in line with the eye care
 * settings, with an optional sunset-to-sunrise schedule. Entry points such as SetCurrentSettings,
 * Reset and ResetDisplay update in-memory fields, write a target and current value into the shared
 * CTs triple and signal _hNotify. A worker thread started in Init wakes on that signal, reads the
 * live value from whichever graphics client initialized, and applies the pair. UpdateReg saves
 * settings to values under addinRegPath, and GetRegSettings loads them again at start-up.
 * Scheduling combines a one-shot timer re-armed at each sunrise or sunset, a 30-minute refresh
 * timer, system time change events and registry watcher threads that recheck location permission;
 * most of these paths run the schedule logic under UpdateLock.
 */
using Evritra.RuntimeFullPathDllImport;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    /// <summary>
    /// Several threads touch this object's fields: the apply worker, timer callbacks, location
    /// tasks, watcher threads and contract calls. _ctLock guards the contents of CTs, _locationLock
    /// guards permission rechecks, and UpdateLock serializes schedule updates with settings
    /// requests.
    /// </summary>
    sealed public class NightLight
    {
        /// <summary>
        /// 3400 is the lowest accepted value. SetColorTemp rejects anything below it, and
        /// UpdateGetColorTempLabel, ECMGetInterfaceAvailable and IsGamingHasSetECM treat readings
        /// below it as failed or unset.
        /// </summary>
        private static readonly int DEFAULTMINIMUN = 3400;
        /// <summary>
        /// 6500 is the neutral value sent when eye care is switched off or reset. It is also the
        /// upper bound in the reading checks, and _nOOBEValueFor3 starts from it.
        /// </summary>
        private static readonly int DEFAULTOOBE = 6500;
        /// <summary>
        /// 4500 is the eye care value used when nothing is stored. It is also the color temperature
        /// reported when the legacy UI has eye care on.
        /// </summary>
        private static readonly int DEFAULTECMVALUE = 4500;
        /// <summary>
        /// IsWindows11OrGreater compares the CurrentBuildNumber registry value against this build
        /// number.
        /// </summary>
        private static readonly int WIN11Number = 22000;
        private const uint INFINITE = 0xFFFFFFFF;
        private const int LocationMonitorThreadNum = 5;
        /// <summary>
        /// Guards the contents of _cTs, so the three slots are written as one group while the
        /// worker reads them.
        /// </summary>
        private static object _ctLock = new object();
        /// <summary>
        /// SetImmediateButton overwrites the Data value under this path on first run, and only when
        /// the key already exists.
        /// </summary>
        static private string dirt1 = @"Software\Microsoft\Windows\CurrentVersion\CloudStore\Store\Cache\DefaultAccount\$$windows.data.bluelightreduction.bluelightreductionstate\Current";
        static private string windowsCurrentVersionRegistryKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        /// <summary>
        /// UpdateRegisterFromPlugin and UpdateBGRegisterFromPlugin read these source keys once, to
        /// seed addinRegPath and addinRegBGPath when those keys do not exist yet.
        /// </summary>
        static private string dirt = @"Software\Evritra\IMController\PluginData\EvritraVisionProtectionPlugin";
        static private string dirtBG = @"Software\Evritra\IMController\PluginData\EvritraVisionProtectionPlugin\BG";
        /// <summary>
        /// Every persisted setting of this class lives under this HKCU key, and the reg* names
        /// below are value names within it. The exception is regFromBG, which lives under
        /// addinRegBGPath.
        /// </summary>
        static private string addinRegPath = @"Software\Evritra\VantageService\AddinData\SmartInteractAddin\ECM";
        static private string addinRegBGPath = @"Software\Evritra\VantageService\AddinData\SmartInteractAddin\ECM\BG";
        /// <summary>
        /// Holds _nUserSetECMColor as written by UpdateReg. GetRegSettings reads it back and, when
        /// the 4.x flag is not set, also uses it to seed _nFourXUserSetColor.
        /// </summary>
        static private string regTempuserSet = "Temp_UserSet";
        /// <summary>
        /// Holds _nUserSetDisplayColor. On load, a value outside 3400 to _nOOBEValueFor3 is deleted
        /// instead of used.
        /// </summary>
        static private string regTempDisplay = "Temp_Display";
        static private string regEyeModeState = "EyeModeState";
        static private string regMyScheduleState = "MyScheduleState";
        static private string regUserSetStatus = "UserSetECMStatus";
        static private string regFirstRun = "FirstRun";
        static private string regVersion3 = "Version3";
        static private string regFromBG = "FromBG";
        static private string regEffectLabel = "EffectLabel";
        static private string regECMUpgradeDone = "ECMUpgradeDone";
        static private string regIsUserIntervention = "UserIntervention";
        static private string regYB9UserSet = "YB9UserSet";
        static private string regUIVersionFourX = "FourXUI";
        static private string regFourXTempuserSet = "FourX_UserSet";
        static private string regIsWhitelistReset = "WhitelistReset";
        static private string varOOBEValue = "OOBEValue";
        static private string varDisplayCT = "DisplayCT";
        static private string varDisplayCTReset = "DisplayCTReset";
        static private string varCapability = "Capability";
        static private string varAPICapability = "APICapability";
        static private string windowsMajorVersionNumberRegistryValue = "CurrentBuildNumber";
        private static object _locationLock = new object();
        /// <summary>
        /// Describes one watch target for a location watcher thread: the predefined hive handle
        /// value, the subkey path in Dirt, and the registry view flag that is OR-ed with Notify
        /// when the key is opened.
        /// </summary>
        internal class LocationMonitorRegInfo
        {
            private uint _hive;
            private string _dirt;
            private PInvokeHelper.RegSAM _regSam;

            public uint Hive { get => _hive; set => _hive = value; }
            public string Dirt { get => _dirt; set => _dirt = value; }
            public PInvokeHelper.RegSAM RegSam { get => _regSam; set => _regSam = value; }
        }
        /// <summary>
        /// Serializes UpdateSunsetSunRise and its schedule callers with SetCurrentSettings and
        /// GetCurrentSettings, so schedule transitions and user requests do not interleave their
        /// field updates.
        /// </summary>
        public static object UpdateLock = new object();

        // MYSCHEDULE ON
        private static bool _isMyScheduleOn = false;
        /// <summary>
        /// Static so that GetScheduleState can read it together with the schedule flag. On a YB9
        /// machine the first SetCurrentSettings call sets it, it is saved as regYB9UserSet, and
        /// Reset clears it.
        /// </summary>
        private static bool _isYB9UserSet = false;

        /// <summary>
        /// InitializeInterface and UpdateGetColorTempLabel set these capability flags. At each call
        /// site the IGCL or CUI support flags are checked before _isAMDSupport, which decides which
        /// client gets the get and set calls.
        /// </summary>
        public bool _isIntelIGCLSupport;
        public bool _isIntelCUISupport;
        public bool _isIntelIGCLGetCTSuccess;
        public bool _isIntelCUIGetCTSuccess;
        public bool _intelInitializeSuccess;
        public bool _isAMDSupport;
        public bool _isAMDGetCTSuccess;
        public bool _amdInitializeSuccess;
        /// <summary>
        /// Holds the last thread started by SystemEvents_TimeChanged; EndTimeChangeMonitor aborts
        /// it if it is still set.
        /// </summary>
        private Thread timeChangeThread;

        /// <summary>
        /// P/Invoke declarations for event creation, waits, registry change notification and key
        /// opening, with the DLL search limited to System32.
        /// </summary>
        internal static class NativeMethods
        {
            [Flags]
            public enum RegOption
            {
                NonVolatile = 0x00000000,
                Volatile = 0x00000001,
                CreateLink = 0x00000002,
                BackupRestore = 0x00000004,
                OpenLink = 0x00000008
            }

            [Flags]
            public enum RegSAM
            {
                QueryValue = 0x00000001,
                SetValue = 0x00000002,
                CreateSubKey = 0x00000004,
                EnumerateSubKeys = 0x00000008,
                Notify = 0x00000010,
                CreateLink = 0x00000020,
                WOW64_32Key = 0x00000200,
                WOW64_64Key = 0x00000100,
                WOW64_Res = 0x00000300,
                Read = 0x00020019,
                Write = 0x00020006,
                Execute = 0x00020019,
                AllAccess = 0x000f003f
            }

            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("kernel32.dll", SetLastError = false, CharSet = CharSet.Unicode, EntryPoint = "CreateEvent")]
            internal static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("kernel32.dll", SetLastError = false, EntryPoint = "WaitForMultipleObjects")]
            internal static extern uint WaitForMultipleObjects(uint nCount, IntPtr[] lpHandles, bool bWaitAll, uint dwMilliseconds);

            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "WaitForSingleObject")]
            internal static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("Advapi32.dll", SetLastError = false, EntryPoint = "RegNotifyChangeKeyValue")]
            internal static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSubtree, int notifyFilter, IntPtr hEvent, bool asynchronous);

            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            internal static extern int RegOpenKeyEx(uint hKey, string lpSubKey, RegOption dwOptions, RegSAM samDesired, ref IntPtr phkResult);
        }

        /// <summary>
        /// These are the predefined Windows handle values 0x80000001 for HKEY_CURRENT_USER and
        /// 0x80000002 for HKEY_LOCAL_MACHINE, passed as the uint hive argument when a watcher opens
        /// its key.
        /// </summary>
        static private uint HKEY_CURRENT_USER = 2147483649;
        static private uint HKEY_LOCAL_MACHINE = 2147483650;
        /// <summary>
        /// Each watcher thread combines these four filters, so a change to a name, an attribute, a
        /// value or the security anywhere under the watched key signals its event.
        /// </summary>
        static private int REG_NOTIFY_CHANGE_NAME = 0x00000001;
        static private int REG_NOTIFY_CHANGE_ATTRIBUTES = 0x00000002;
        static private int REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;
        static private int REG_NOTIFY_CHANGE_SECURITY = 0x00000008;
        /// <summary>
        /// Holds five watcher threads, and thread i reads locationRegInfoList[i].
        /// FillLocationRegInfo must have added five entries before any of these threads runs.
        /// </summary>
        private Thread[] locationMonitorThreads = new Thread[5];
        private List<LocationMonitorRegInfo> locationRegInfoList = new List<LocationMonitorRegInfo>();
        /// <summary>
        /// Upper bound for stored and requested values, and the display value that ResetDisplay
        /// restores. It starts at 6500 and this class never reassigns it.
        /// </summary>
        private int _nOOBEValueFor3 = DEFAULTOOBE;
        /// <summary>
        /// _nUserSetColor tracks the value the display was last asked to show. _nUserSetECMColor is
        /// the eye care target, and _nUserSetDisplayColor is the target used while eye care is off.
        /// </summary>
        private int _nUserSetColor = DEFAULTOOBE;
        private int _nUserSetECMColor = DEFAULTECMVALUE;
        private int _nUserSetDisplayColor = DEFAULTOOBE;
        /// <summary>
        /// Stays -1 until UpdateReg completes its registry writes, then becomes 0. SetEyeMode and
        /// SetMySchedule set it back to -1 first, so VarErrorCode in the response shows whether the
        /// last write finished.
        /// </summary>
        private int _errorCode = -1;
        /// <summary>
        /// SetCurrentSettings sets this to 1. In an uninstall Reset on the 3.x or 4.x path, a
        /// nonzero value means the display was changed and must be restored.
        /// </summary>
        private int _effectLabel;
        private string _strSunrise = string.Empty;
        private string _strSunset = string.Empty;
        private bool _isEyeModeOn;
        /// <summary>
        /// True when the user, not the schedule, turned eye care on. The schedule-off and
        /// permission-denied paths only switch eye care off when this is false.
        /// </summary>
        private bool _userSetECMStatus;
        /// <summary>
        /// False while a location fetch task is polling. Readers wait up to 50 × 200 ms, which is
        /// 10 s, for it to become true again.
        /// </summary>
        private bool _bLocationInit = true;
        /// <summary>
        /// The eye care target for the 4.x UI, defaulting to 4500.
        /// </summary>
        private int _nFourXUserSetColor = DEFAULTECMVALUE;
        private bool _bFirstRun = true;
        private int _nUpdateNum;
        /// <summary>
        /// One-shot timer with period -1. UpdateSunsetSunRise re-arms it to fire two seconds after
        /// the next sunrise or sunset.
        /// </summary>
        private System.Threading.Timer _mScheduleTimer;
        /// <summary>
        /// Recurring timer that refreshes sunrise and sunset every 30 minutes while the schedule is
        /// on.
        /// </summary>
        private System.Timers.Timer _mUpdateSunRiseSunSetTimer;
        private DateTime _dtSunrise;
        private DateTime _dtSunset;
        /// <summary>
        /// True between a sunset and the following sunrise while the schedule is on.
        /// </summary>
        private bool _bInSchedule;
        private bool _bLocationPermission;
        /// <summary>
        /// Set when a color set could not be confirmed. SetEyeMode and UpdateSunsetSunRise then
        /// push the state again, even when _isEyeModeOn already has the requested value.
        /// </summary>
        private bool _isSetFailed;
        /// <summary>
        /// Set when the user switches eye care off inside the scheduled window. UpdateSunsetSunRise
        /// then keeps it off until the daytime branch or ScheduleTimerCallback clears the flag.
        /// </summary>
        private bool _isUserIntervention;
        private CallbackDelegate _timechangDelegate;
        private CallbackDelegate2 _devicechangeDelegate;
        /// <summary>
        /// The shared triple. The worker passes slot 0 as the first argument of SetColorTemperature
        /// and slot 1 as the second, after replacing slot 1 with the live reading. Slot 2 carries a
        /// flag from 0 to 3 derived from _bRemove. Only the CTs setter writes it.
        /// </summary>
        private int[] _cTs = new int[] { DEFAULTOOBE, DEFAULTOOBE, 0 };
        private ColorCalibration _colorCalibration;
        private PlatformInterface.IntelInterfaceClient _intelInterfaceClient;
        private PlatformInterface.ADLInterfaceClient _adlInterfaceClient;
        private PlatformInterface.CVGADriverAttributes _vGADriverAttributes;
        /// <summary>
        /// True after a request whose Source is exactly 3.X. It is saved as the string True or
        /// False in regVersion3.
        /// </summary>
        private bool _bVersion3;
        /// <summary>
        /// True for a request that moves away from 3.x. SetMySchedule then infers the eye care
        /// state from whether _nUserSetColor equals 4500.
        /// </summary>
        private bool _bDegrade;
        /// <summary>
        /// True when the current request carries a RemoveECM key. It sets the third CTs slot and
        /// narrows some reset paths.
        /// </summary>
        private bool _bRemove;
        /// <summary>
        /// True only while a BG3.X request is being applied. SetEyeMode uses it to reset the
        /// display value, and it is cleared once the BG marker has been flipped.
        /// </summary>
        private bool _bFromBG;
        private bool _isInWhiteList;
        private bool _isInAllowList;
        private bool _isAMDDriverVersionMeet;
        private bool _isThinkOrGaming;
        private bool _isYB9;
        /// <summary>
        /// Set for the duration of a TimeChangedEvent pass and cleared at its end, including after
        /// an exception.
        /// </summary>
        private bool _timechangeSign;
        /// <summary>
        /// True only in the process that first created regECMUpgradeDone. GetRegSettings then
        /// registers session change events if the schedule is on.
        /// </summary>
        private bool _pluginToAddinOnceLabel;
        private bool _bUIVersionFourX;
        /// <summary>
        /// Tracks whether SystemEvents_TimeChanged is subscribed, so StartTimeChangeMonitor adds
        /// the handler once and EndTimeChangeMonitor removes it once.
        /// </summary>
        private bool _isSetTimeChangeEvent;
        private EventWaitHandle _regNotify;
        /// <summary>
        /// Auto-reset event owned by the worker thread. WaitSettingsChanged creates and disposes
        /// it, so it stays null until that thread starts, and callers skip Set while it is null.
        /// </summary>
        private EventWaitHandle _hNotify;
        /// <summary>
        /// Manual reset, so a single Set wakes the worker and all five watcher threads together,
        /// and stays signaled for any wait that starts later.
        /// </summary>
        private EventWaitHandle _hTerminate;
        /// <summary>
        /// The permission tuple seen last. UpdateLocationMonitor compares against it and skips the
        /// recheck when all five values are unchanged.
        /// </summary>
        private Tuple<LocationPermissionCheck.LocationPermission?,
                              LocationPermissionCheck.LocationPermission?,
                              LocationPermissionCheck.LocationPermission?,
                              LocationPermissionCheck.LocationPermission?,
                              LocationPermissionCheck.LocationPermission?> _curPermission;

        /// <summary>
        /// The constructor is private, so Instance is the only way to get the object, and all
        /// start-up work runs in Init.
        /// </summary>
        private NightLight()
        {
            Init();
        }

        /// <summary>
        /// Runs on the finalizer thread. Setting _hTerminate ends the worker and watcher loops.
        /// Then the refresh timer, the time change subscription and each initialized client are
        /// released. Failures are logged instead of thrown.
        /// </summary>
        [ExcludeFromCodeCoverage]
        ~NightLight()
        {
            LogUtil.Logger.Info("NightLight Destructor!");
            try
            {
                if (_hTerminate != null)
                {
                    _hTerminate.Set();
                }
                ResetUpdateSunRiseSunSetTimer();
                if (_isSetTimeChangeEvent)
                {
                    SystemEvents.TimeChanged -= new EventHandler(SystemEvents_TimeChanged);
                }
                if (_intelInitializeSuccess && _intelInterfaceClient != null)
                {
                    _intelInterfaceClient.UnInitialize();
                }
                if (_amdInitializeSuccess && _adlInterfaceClient != null)
                {
                    _adlInterfaceClient.UnInitialize();
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("~NightLigh exception: " + exc.Message);
            }
        }

        // Initializationclass and functions.
        public static NightLight Instance
        {
            get
            {
                return Nested.Instance;
            }
        }

        /// <summary>
        /// Holder class whose static field initializer builds the single NightLight when the
        /// runtime initializes Nested, which happens no later than the first read of Instance.
        /// </summary>
        class Nested
        {
            internal static readonly NightLight Instance = new NightLight();
        }

        private int[] CTs
        {
            get
            {
                // The getter hands out the shared array itself, not a copy. That is why
                // WaitSettingsChanged clones it before using the values.
                lock (_ctLock)
                {
                    return _cTs;
                }
            }

            set
            {
                // Copies three slots into the same array instead of replacing the reference. A
                // value array shorter than three throws IndexOutOfRangeException inside the lock.
                lock (_ctLock)
                {
                    _cTs[0] = value[0];
                    _cTs[1] = value[1];
                    _cTs[2] = value[2];

                }
            }
        }

        /// <summary>
        /// Static check that works without the instance. It is true when the schedule is on or a
        /// YB9 user set has been recorded.
        /// </summary>
        public static bool GetScheduleState()
        {
            return _isMyScheduleOn || _isYB9UserSet;
        }

        /// <summary>
        /// Adds or removes the logon and unlock session triggers through EventHelper. Both
        /// directions build the same trigger list, so unregistering matches what was registered.
        /// </summary>
        public void RegisterUndelayedSessionChangeEvent(bool register)
        {
            LogUtil.Logger.Info($"RegisterUndelayedSessionChangeEvent, register is : {register}");
            var _subArgs = new UndelayedSessionChangeSubArgs()
            {
                Triggers = new SessionChangeTrigger[2] { SessionChangeTrigger.SESSION_LOGON, SessionChangeTrigger.SESSION_UNLOCK }
            };
            if (register)
            {
                EventHelper.RegisterEvent(_subArgs);
            }
            else
            {
                EventHelper.UnRegisterEvent(_subArgs);
            }
        }

        /// <summary>
        /// Restores defaults. The legacy path (neither 3.x nor 4.x) queues a return to 6500. The
        /// 3.x and 4.x path queues a restore only when eye care is on, or for 3.x with eye care off
        /// when the live reading differs from the display value. uninstall selects the fuller
        /// clearing of fields. Every path ends with RequestKeepAlive and UpdateReg.
        /// </summary>
        public void Reset(bool uninstall = false)
        {
            // The 3.x branch compares this live reading when eye care is off. It stays 0 when no
            // client is supported.
            double currentCt = 0;
            ResetUpdateSunRiseSunSetTimer();
            if (_isIntelIGCLSupport || _isIntelCUISupport)
            {
                currentCt = _intelInterfaceClient.GetColorTemperature();
            }
            else if (_isAMDSupport)
            {
                currentCt = _adlInterfaceClient.GetColorTemperature();
            }
            if (!_bVersion3 && !_bUIVersionFourX)
            {
                if (!uninstall)
                {
                    // A legacy reset that is not an uninstall queues 6500 as the target, with the
                    // last user value as the second value. The third slot is 1 when RemoveECM was
                    // sent.
                    CTs = new int[] { DEFAULTOOBE, _nUserSetColor, _bRemove ? 1 : 0 };
                    if (_hNotify != null)
                    {
                        LogUtil.Logger.Info("Reset::Set ColorTemperature 1");
                        _hNotify.Set();
                    }
                }
                else
                {
                    LogUtil.Logger.Info($"Uninstall Reset {DEFAULTOOBE}, {_nUserSetColor}");
                    // On uninstall, the legacy path only pushes when the display was moved away
                    // from the default or eye care is on.
                    if (_nUserSetColor != _nOOBEValueFor3 || _isEyeModeOn)
                    {
                        CTs = new int[] { DEFAULTOOBE, _nUserSetColor, 1 };
                        if (_hNotify != null)
                        {
                            LogUtil.Logger.Info("Reset::Set ColorTemperature 2");
                            _hNotify.Set();
                        }
                    }
                }
                // Fields go back to their defaults only after queueing, because the triple above
                // was built from the old values.
                _errorCode = -1;
                _isEyeModeOn = false;
                _userSetECMStatus = false;
                _nUserSetColor = DEFAULTOOBE;
                _nUserSetECMColor = DEFAULTECMVALUE;
                _nUserSetDisplayColor = _nOOBEValueFor3;
                _isMyScheduleOn = false;
                _bInSchedule = false;
                _isYB9UserSet = false;
            }
            else
            {
                if (!uninstall)
                {
                    // In the 4.x UI, a reset sends 4500 only when eye care is on, then resets the
                    // 4.x target to 4500.
                    if (_bUIVersionFourX)
                    {
                        if (_isEyeModeOn)
                        {
                            CTs = new int[] { DEFAULTECMVALUE, _nFourXUserSetColor, _bRemove ? 1 : 0 };
                            if (_hNotify != null)
                            {
                                LogUtil.Logger.Info("Reset::Set ColorTemperature 3");
                                _hNotify.Set();
                            }
                            _nFourXUserSetColor = DEFAULTECMVALUE;
                        }
                    }
                    else
                    {
                        if (_isEyeModeOn)
                        {
                            // 3.x with eye care on sends 4500, with the old eye care target as the
                            // second value, and _nUserSetColor then becomes 4500.
                            CTs = new int[] { DEFAULTECMVALUE, _nUserSetECMColor, _bRemove ? 1 : 0 };
                            if (_hNotify != null)
                            {
                                LogUtil.Logger.Info("Reset::Set ColorTemperature 4");
                                _hNotify.Set();
                            }
                            _nUserSetColor = DEFAULTECMVALUE;
                        }
                        else if (!_bRemove && (int)currentCt != _nUserSetDisplayColor)
                        {
                            // Example: 3.x, eye care off, no RemoveECM, a live reading of 5000 and
                            // a display value of 6500 give CTs {6500, 5000, 2}.
                            CTs = new int[] { _nUserSetDisplayColor, (int)currentCt, _bRemove ? 3 : 2 };
                            if (_hNotify != null)
                            {
                                LogUtil.Logger.Info("Reset::Set ColorTemperature 5");
                                _hNotify.Set();
                            }
                        }
                        _nUserSetECMColor = DEFAULTECMVALUE;
                    }
                }
                else
                {
                    // Any SetCurrentSettings call sets _effectLabel to 1, so a nonzero value means
                    // the setting was touched and the display needs restoring on uninstall.
                    if (_effectLabel != 0)
                    {
                        if (_bUIVersionFourX)
                        {
                            CTs = new int[] { DEFAULTOOBE, _nFourXUserSetColor, 1 };
                        }
                        else
                        {
                            // On uninstall, 3.x restores _nOOBEValueFor3 and passes whichever
                            // stored value matches the current mode as the second value.
                            CTs = new int[] { _nOOBEValueFor3, _isEyeModeOn ? _nUserSetECMColor : _nUserSetDisplayColor, 1 };
                        }
                        if (_hNotify != null)
                        {
                            LogUtil.Logger.Info("Reset::Set ColorTemperature 6");
                            _hNotify.Set();
                        }
                    }
                    // An uninstall clears every schedule, mode and color field, including the
                    // effect label, so nothing stored survives into UpdateReg below.
                    _nUserSetECMColor = DEFAULTECMVALUE;
                    _nUserSetDisplayColor = _nOOBEValueFor3;
                    _isEyeModeOn = false;
                    _userSetECMStatus = false;
                    _isMyScheduleOn = false;
                    _bInSchedule = false;
                    _nUserSetColor = DEFAULTOOBE;
                    _nFourXUserSetColor = DEFAULTECMVALUE;
                    _effectLabel = 0;
                    _isYB9UserSet = false;
                }
            }
            LogUtil.Logger.Info($"Reset -> RequestKeepAlive, MyScheduleState is : {_isMyScheduleOn}, YB9UserSet is: {_isYB9UserSet}");
            // Runs after the schedule and YB9 flags have been cleared, as SetMySchedule and the
            // YB9 path also do after changing them.
            CommonRequest.RequestKeepAlive();
            UpdateReg();
        }

        /// <summary>
        /// Returns the display value to _nOOBEValueFor3. With eye care off, it queues that value
        /// unless RemoveECM was sent and the value is already the default. With eye care on, it
        /// only re-applies the eye care target when the live reading differs from it.
        /// </summary>
        public void ResetDisplay()
        {
            if (!_isEyeModeOn)
            {
                // Skips queueing only for a RemoveECM request whose display value is already the
                // default.
                if (!_bRemove || _nUserSetDisplayColor != _nOOBEValueFor3)
                {
                    CTs = new int[] { _nOOBEValueFor3, _nUserSetDisplayColor, _bRemove ? 1 : 0 };
                    if (_hNotify != null)
                    {
                        LogUtil.Logger.Info("ResetDisplay::Set ColorTemperature 1");
                        _hNotify.Set();
                    }
                }
                _nUserSetColor = DEFAULTOOBE;
            }
            else
            {
                double currentCt = 0;
                if (_isIntelIGCLSupport || _isIntelCUISupport)
                {
                    currentCt = _intelInterfaceClient.GetColorTemperature();
                }
                else if (_isAMDSupport)
                {
                    currentCt = _adlInterfaceClient.GetColorTemperature();
                }
                if ((int)currentCt != _nUserSetECMColor)
                {
                    // Example: eye care on with a target of 4800 and a live reading of 6500 gives
                    // CTs {4800, 6500, 2}, or a third slot of 3 when RemoveECM was sent.
                    CTs = new int[] { _nUserSetECMColor, (int)currentCt, _bRemove ? 3 : 2 };
                    if (_hNotify != null)
                    {
                        LogUtil.Logger.Info("ResetDisplay::Set ColorTemperature 2");
                        _hNotify.Set();
                    }
                }
            }
            _nUserSetDisplayColor = _nOOBEValueFor3;
            UpdateReg();
        }

        /// <summary>
        /// Returns the capability list with only APICapability filled in. That value is True only
        /// when _isThinkOrGaming is false and at least one client reported support, and the other
        /// keys carry empty values. With the schedule on, it also starts a background location
        /// fetch and returns without waiting for it.
        /// </summary>
        public PayloadTypes.EyeCareMode.SettingList GetApiCapability(bool wait = true)
        {
            LogUtil.Logger.Info("GetApiCapability Entry()");
            if (wait)
            {
                double currentCt = 0;
                // With wait set, on the gaming UI path with the _adlInterfaceClient, the stored
                // eye care or display value is re-applied synchronously whenever the live reading
                // differs.
                if (MachineInfoAgent.ShouldGamingShowECMUI() && wait && _isAMDSupport)
                {
                    currentCt = _adlInterfaceClient.GetColorTemperature();
                    if (_isEyeModeOn)
                    {
                        if ((int)currentCt != _nUserSetECMColor)
                        {
                            _adlInterfaceClient.SetColorTemperature(_nUserSetECMColor, (int)currentCt);
                        }
                    }
                    else
                    {
                        if ((int)currentCt != _nUserSetDisplayColor)
                        {
                            _adlInterfaceClient.SetColorTemperature(_nUserSetDisplayColor, (int)currentCt);
                        }
                    }
                }
            }
            if (_isMyScheduleOn)
            {
                // GetLatitude starts the lookup. The task polls every 200 ms, up to 100 times
                // (about 20 s), while both coordinates still read 360. It then marks location as
                // ready and recomputes the schedule if eye care is on.
                SunTimes.Instance.GetLatitude();
                _bLocationInit = false;
                new Task(() =>
                {
                    int loclsum = 100;
                    while (loclsum > 0)
                    {
                        if (SunTimes.Instance.MLatitude == 360 && SunTimes.Instance.MLongitude == 360)
                        {
                            loclsum--;
                            Thread.Sleep(200);
                        }
                        else
                        {
                            LogUtil.Logger.Info($"latitude:{SunTimes.Instance.MLatitude}, longitude: {SunTimes.Instance.MLongitude}");
                            break;
                        }
                    }
                    _bLocationInit = true;
                    if (_isEyeModeOn)
                    {
                        lock (UpdateLock)
                        {
                            UpdateSunsetSunRise();
                        }
                    }
                }).Start();
            }
            return new PayloadTypes.EyeCareMode.SettingList()
            {
                Items = new List<PayloadTypes.EyeCareMode.Setting>()
                {
                    GetSingleSetting(varCapability, string.Empty),
                    GetSingleSetting(varAPICapability, !_isThinkOrGaming && (_isIntelIGCLSupport || _isIntelCUISupport || _isAMDSupport) ? "True" : "False"),
                    GetSingleSetting(varOOBEValue, string.Empty),
                    GetSingleSetting(PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarEyeModeState, string.Empty),
                    GetSingleSetting(PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarMyScheduleState, string.Empty),
                    GetSingleSetting(PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarInSchedule, string.Empty),
                    GetSingleSetting(PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarSunsetTime, string.Empty),
                    GetSingleSetting(PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarSunriseTime, string.Empty),
                    GetSingleSetting(PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarColorTemperature, string.Empty),
                    GetSingleSetting(varDisplayCT, string.Empty),
                }
            };
        }

        /// <summary>
        /// Reports the full state. A VERSION3 request sets b4x. A VERSION4 request switches this
        /// object to the 4.x UI and records that in the registry. The method waits up to 10 s for a
        /// pending location fetch and then builds the list under UpdateLock. Any exception yields
        /// an empty list.
        /// </summary>
        public PayloadTypes.EyeCareMode.SettingList GetCurrentSettings(bool wait = true, PayloadTypes.EyeCareMode.VERSION mversion = PayloadTypes.EyeCareMode.VERSION.VERSION3)
        {
            try
            {
                LogUtil.Logger.Info("GetCurrentSettings Entry()");
                bool b4x = false;
                if (mversion == PayloadTypes.EyeCareMode.VERSION.VERSION3)
                {
                    b4x = true;
                }
                else if (mversion == PayloadTypes.EyeCareMode.VERSION.VERSION4)
                {
                    _bUIVersionFourX = true;
                    if (!CheckUIVersionFourXRegIsSet())
                    {
                        UpdateUIVersionFourXReg(1);
                    }
                }
                if (wait)
                {
                    double currentCt = 0;
                    // In the 4.x gaming UI with the _adlInterfaceClient, eye care off pulls the
                    // display back to 6500 instead of the stored display value.
                    if (MachineInfoAgent.ShouldGamingShowECMUI() && _bUIVersionFourX && wait && _isAMDSupport)
                    {
                        currentCt = _adlInterfaceClient.GetColorTemperature();
                        if (_isEyeModeOn)
                        {
                            if ((int)currentCt != _nFourXUserSetColor)
                            {
                                _adlInterfaceClient.SetColorTemperature(_nFourXUserSetColor, (int)currentCt);
                            }
                        }
                        else
                        {
                            if ((int)currentCt != DEFAULTOOBE)
                            {
                                _adlInterfaceClient.SetColorTemperature(DEFAULTOOBE, (int)currentCt);
                            }
                        }
                    }

                    // Waits up to 50 × 200 ms for _bLocationInit, so the sunrise and sunset
                    // strings are filled when a fetch is in progress. After 10 s it reports
                    // whatever is stored.
                    int loops = 0;
                    while (!_bLocationInit)
                    {
                        if (loops >= 50)
                        {
                            break;
                        }
                        loops++;
                        Thread.Sleep(200);
                    }
                }

                lock (UpdateLock)
                {
                    bool bdegrade = false;

                    if (_bVersion3 && !b4x)
                    {
                        bdegrade = true;
                    }
                    // The capability comes from the driver attribute check, regardless of which
                    // client initialized.
                    string strCapability = _vGADriverAttributes.GetVGADriverAvailable() ? "Support" : "NotAvailable";
                    // VarColorTemperature is chosen in this order: the eye care target for a
                    // VERSION3 request, the 4.x target when the 4.x UI is active, 4500 when eye
                    // care is on, and otherwise _nUserSetColor. Example: a VERSION4 request with
                    // _nFourXUserSetColor of 5200 reports 5200.
                    var Req = new PayloadTypes.EyeCareMode.SettingList()
                    {
                        Items = new List<PayloadTypes.EyeCareMode.Setting>()
                        {
                            GetSingleSetting (varCapability, strCapability),
                            GetSingleSetting (varAPICapability, !_isThinkOrGaming && (_isIntelIGCLSupport || _isIntelCUISupport || _isAMDSupport) ? "True" : "False"),
                            GetSingleSetting (varOOBEValue, _nOOBEValueFor3.ToString ()),
                            GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarEyeModeState, _isEyeModeOn.ToString ()),
                            GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarMyScheduleState, _isMyScheduleOn? "True" : "False"),
                            GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarInSchedule, _bInSchedule? "True" : "False"),
                            GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarSunsetTime, _strSunset),
                            GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarSunriseTime, _strSunrise),
                            GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarColorTemperature, b4x ? _nUserSetECMColor.ToString () : _bUIVersionFourX ? _nFourXUserSetColor.ToString () : _isEyeModeOn ? DEFAULTECMVALUE.ToString () : _nUserSetColor.ToString ()),
                            GetSingleSetting (varDisplayCT, _nUserSetDisplayColor.ToString())
                        }
                    };
                    LogUtil.Logger.Info($"GetCurrentSettings: Version 3 : {b4x}, _bUIVersionFourX : {_bUIVersionFourX}, degrade: {bdegrade}, EyeMode State {_isEyeModeOn}, nUserSetColor {_nUserSetColor}, nUserSetECMColor {_nUserSetECMColor} mySchedule {_isMyScheduleOn}, In Schedule {_bInSchedule}");
                    return Req;
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("GetCurrentSettings exception: " + exc.Message);
            }
            return new PayloadTypes.EyeCareMode.SettingList();
        }

        /// <summary>
        /// Applies a request. It first records the YB9 user set once. Then, under UpdateLock, it
        /// parses RemoveECM and Source, applies each item in list order and flips the BG marker.
        /// The response is built from the resulting fields outside the lock, and an exception there
        /// returns an empty list.
        /// </summary>
        public PayloadTypes.EyeCareMode.SettingList SetCurrentSettings(PayloadTypes.EyeCareMode.SettingList req)
        {
            LogUtil.Logger.Info("SetCurrentSettings Entry!");
            // Only the first request on a YB9 machine runs this block, because _isYB9UserSet stays
            // true until Reset clears it.
            if (_isYB9 && !_isYB9UserSet)
            {
                LogUtil.Logger.Info("SetCurrentSettings : YB9 RequestKeepAlive");
                _isYB9UserSet = true;
                UpdateRegValue(regYB9UserSet, 1);
                CommonRequest.RequestKeepAlive();
            }
            lock (UpdateLock)
            {
                _effectLabel = 1;
                bool b3x = false;
                bool b3h = false;
                bool b3x_se = false;
                // The presence of the key alone sets _bRemove; its value is not read.
                int index = req.Items.FindIndex(o => o.Key == "RemoveECM");
                if (index >= 0)
                {
                    _bRemove = true;
                }
                else
                {
                    _bRemove = false;
                }
                index = req.Items.FindIndex(o => o.Key == "Source");
                if (index >= 0)
                {
                    string value = req.Items[index].Value;
                    // Matching is case-insensitive and the order matters. Exact 3.X and BG3.X are
                    // tested before the substring checks, so a value containing both HOTKEY and SE
                    // counts as hotkey, and 4.X is only tested last.
                    if (value.ToUpper().CompareTo("3.X") == 0)
                    {
                        b3x = true;
                        // Choosing 3.x switches the 4.x UI flag off both in memory and in the
                        // registry.
                        if (_bUIVersionFourX)
                        {
                            _bUIVersionFourX = false;
                            UpdateUIVersionFourXReg(0);
                        }
                    }
                    else if (value.ToUpper().CompareTo("BG3.X") == 0)
                    {
                        _bFromBG = true;
                        b3x_se = true;
                    }
                    else if (value.ToUpper().Contains("HOTKEY"))
                    {
                        b3h = true;
                    }
                    else if (value.ToUpper().Contains("SE"))
                    {
                        b3x_se = true;
                    }
                    else if (value.ToUpper().Contains("4.X"))
                    {
                        _bUIVersionFourX = true;
                        if (!CheckUIVersionFourXRegIsSet())
                        {
                            UpdateUIVersionFourXReg(1);
                        }
                    }
                }
                // _bDegrade is true when the previous request was 3.x and this one is not.
                // _bVersion3 then follows only this request, so a request without a Source of 3.X
                // drops 3.x.
                _bDegrade = false;
                if (_bVersion3 && !b3x)
                {
                    _bDegrade = true;
                }
                _bVersion3 = b3x;
                // Items are handled in list order, so a reset placed after a color in the same
                // request undoes that color.
                foreach (var item in req.Items)
                {
                    if (item.Key == PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarEyeModeState)
                    {
                        bool bstate = false;
                        // Hotkey requests ignore the value and toggle the current state.
                        if (b3h)
                        {
                            bstate = !_isEyeModeOn;
                        }
                        else
                        {
                            bstate = item.Value.ToLower() == "true" ? true : false;
                        }
                        _userSetECMStatus = bstate;
                        // Switching eye care off during the scheduled window marks user
                        // intervention, so UpdateSunsetSunRise does not turn it back on before the
                        // next boundary.
                        if (_isMyScheduleOn && _bInSchedule && !bstate)
                        {
                            UpdateUserInterventionLabel(true);
                        }
                        SetEyeMode(bstate, false, _bFromBG);
                        // For SE, BG and hotkey sources, the resulting state is broadcast through
                        // SyncECMStatus.
                        if (b3x_se || b3h)
                        {
                            SyncECMStatus();
                        }
                    }
                    else if (item.Key == PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarMyScheduleState)
                    {
                        bool bstate = item.Value.ToLower() == "true" ? true : false ;
                        SetMySchedule(bstate);
                    }
                    else if (item.Key == PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarColorTemperature)
                    {
                        // int.Parse runs before SetColorTemp's try block, so a non-numeric value
                        // throws out of this method; the lock statement still releases UpdateLock.
                        SetColorTemp(int.Parse(item.Value), true);
                    }
                    else if (item.Key == varDisplayCT)
                    {
                        SetColorTemp(int.Parse(item.Value), false);
                    }
                    else if (item.Key == PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarIsReset)
                    {
                        if (item.Value.ToLower() == "true")
                        {
                            Reset();
                        }
                    }
                    else if (item.Key == varDisplayCTReset)
                    {
                        if (item.Value.ToLower() == "true")
                        {
                            ResetDisplay();
                        }
                    }
                }
                // Each BG3.X request flips regFromBG under addinRegBGPath between 0 and 1. A
                // missing value reads as 0 and becomes 1.
                if (_bFromBG)
                {
                    _bFromBG = false;
                    using (RegistryKey rKey1 = Registry.CurrentUser.CreateSubKey(addinRegBGPath))
                    {
                        if (rKey1 != null)
                        {
                            int o = (int)rKey1.GetValue(regFromBG, 0);
                            rKey1.SetValue(regFromBG, o == 0 ? 1 : 0);
                            rKey1.Close();
                        }
                    }
                }
            }
            try
            {
                // VarErrorCode is 0 when the last UpdateReg write finished and -1 otherwise. The
                // color temperature follows the same selection as GetECMStatusResponse.
                var Req = new PayloadTypes.EyeCareMode.SettingList()
                {
                    Items = new List<PayloadTypes.EyeCareMode.Setting>()
                    {
                        GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarErrorCode, _errorCode.ToString ()),
                        GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarEyeModeState, _isEyeModeOn ? "True" : "False"),
                        GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarMyScheduleState, _isMyScheduleOn ? "True" : "False"),
                        GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarInSchedule, _bInSchedule ? "True" : "False"),
                        GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarSunsetTime, _strSunset),
                        GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarSunriseTime, _strSunrise),
                        GetSingleSetting (varDisplayCT, _nUserSetDisplayColor.ToString()),
                        GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarColorTemperature, _bVersion3 ? _nUserSetECMColor.ToString () : _bUIVersionFourX ? _nFourXUserSetColor.ToString () : _isEyeModeOn ? DEFAULTECMVALUE.ToString () : _nUserSetColor.ToString ()),

                    }
                };
                LogUtil.Logger.Info($"SetCurrentSettings: EyeMode State {_isEyeModeOn}, nUserSetColor {_nUserSetColor}, nUserSetECMColor {_nUserSetECMColor}, mySchedule {_isMyScheduleOn}, In Schedule {_bInSchedule}");
                return Req;
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("SetCurrentSettings exception: " + exc.Message);
            }
            return new PayloadTypes.EyeCareMode.SettingList();
        }

        /// <summary>
        /// Recomputes sunrise and sunset from SunTimes and sets the schedule state. Before today's
        /// sunrise or after today's sunset the window is active, and eye care is switched on unless
        /// the user intervened. Between them the window is inactive, and eye care that the schedule
        /// turned on is switched off. Each branch re-arms _mScheduleTimer for the next boundary
        /// plus 2 s.
        /// </summary>
        public void UpdateSunsetSunRise()
        {
            // Returns early only when permission is missing and the window is not active. An
            // active window is still re-evaluated with the stored coordinates.
            if (!_bLocationPermission && !_bInSchedule)
            {
                LogUtil.Logger.Info("UpdateSunsetSunRise: location permission deny!");
                return;
            }
            // Waits up to 10 s for a location fetch in progress, then continues with whatever
            // coordinates SunTimes holds.
            int loops = 0;
            while (!_bLocationInit)
            {
                if (loops >= 50)
                {
                    break;
                }
                loops++;
                Thread.Sleep(200);
            }
            DateTime currentTime = DateTime.Now;
            DateTime sunRise = DateTime.Now;
            DateTime sunSet = DateTime.Now;
            bool error1 = false;
            bool error2 = false;
            int interval = 0;
            try
            {
                SunTimes.Instance.CalculateSunRiseSetTimes(SunTimes.Instance.MLatitude, SunTimes.Instance.MLongitude, currentTime, ref sunRise, ref sunSet, ref error1, ref error2);
                // Before today's sunrise, the relevant sunset is yesterday's. A second calculation
                // for the previous day fills _dtSunset, while _dtSunrise keeps today's value.
                if (DateTime.Compare(currentTime, sunRise) < 0)
                {
                    _dtSunrise = sunRise;
                    _strSunrise = sunRise.ToString("t");
                    SunTimes.Instance.CalculateSunRiseSetTimes(SunTimes.Instance.MLatitude, SunTimes.Instance.MLongitude, currentTime.AddDays(-1), ref sunRise, ref sunSet, ref error1, ref error2);
                    _dtSunset = sunSet;
                    _strSunset = sunSet.ToString("t");
                    if (_isMyScheduleOn)
                    {
                        _bInSchedule = true;
                        if (!_isEyeModeOn || _isSetFailed)
                        {
                            if (!_isUserIntervention)
                            {
                                SetEyeMode(true, true, false);
                                SyncECMStatus();
                            }
                        }
                        // Example: now 04:00 and sunrise 06:10 give 7,800,000 ms plus 2000, which
                        // is 7,802,000 ms. The extra 2000 ms makes the callback's recomputation
                        // compare against a time just past the boundary.
                        interval = (int)(_dtSunrise - currentTime).TotalMilliseconds + 2000;
                        if (_mScheduleTimer == null)
                        {
                            // Period -1 makes the timer one-shot. ScheduleTimerCallback calls this
                            // method again, which re-arms the timer for the following boundary.
                            _mScheduleTimer = new System.Threading.Timer(new TimerCallback(ScheduleTimerCallback), string.Empty, interval, -1);
                        }
                        else
                        {
                            _mScheduleTimer.Change(interval, -1);
                        }
                    }
                }
                else
                {
                    _dtSunset = sunSet;
                    _strSunset = sunSet.ToString("t");
                    // At or after today's sunrise, the next sunrise is tomorrow's, so a second
                    // calculation for the next day supplies _dtSunrise.
                    SunTimes.Instance.CalculateSunRiseSetTimes(SunTimes.Instance.MLatitude, SunTimes.Instance.MLongitude, currentTime.AddDays(1), ref sunRise, ref sunSet, ref error1, ref error2);
                    _dtSunrise = sunRise;
                    _strSunrise = sunRise.ToString("t");
                    if (DateTime.Compare(currentTime, _dtSunset) < 0)
                    {
                        if (_isMyScheduleOn)
                        {
                            _bInSchedule = false;
                            // Switches off only eye care that the schedule turned on, or retries
                            // after a failed set; an on state chosen by the user stays.
                            if ((_isEyeModeOn && !_userSetECMStatus) || _isSetFailed)
                            {
                                SetEyeMode(false, true, false);
                                SyncECMStatus();
                            }
                            // The daytime branch clears the intervention flag, so the next
                            // evening's window can switch eye care on again.
                            UpdateUserInterventionLabel(false);
                            interval = (int)(_dtSunset - currentTime).TotalMilliseconds + 2000;
                            if (_mScheduleTimer == null)
                            {
                                _mScheduleTimer = new System.Threading.Timer(new TimerCallback(ScheduleTimerCallback), string.Empty, interval, -1);
                            }
                            else
                            {
                                _mScheduleTimer.Change(interval, -1);
                            }
                        }
                    }
                    else
                    {
                        if (_isMyScheduleOn)
                        {
                            _bInSchedule = true;
                            if (!_isEyeModeOn || _isSetFailed)
                            {
                                if (!_isUserIntervention)
                                {
                                    SetEyeMode(true, true, false);
                                    SyncECMStatus();
                                }
                            }
                            // Example: now 20:00 and next sunrise 06:10 tomorrow give 36,600,000
                            // ms plus 2000, which is 36,602,000 ms, well inside the int range of
                            // the timer argument.
                            interval = (int)(_dtSunrise - currentTime).TotalMilliseconds + 2000;
                            if (_mScheduleTimer == null)
                            {
                                _mScheduleTimer = new System.Threading.Timer(new TimerCallback(ScheduleTimerCallback), string.Empty, interval, -1);
                            }
                            else
                            {
                                _mScheduleTimer.Change(interval, -1);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("UpdateSunsetSunRise exception: " + exc.Message);
            }
            LogUtil.Logger.Info($"UpdateSunsetSunRise: sunrise:{_strSunrise}, sunset:{_strSunset},isEyeModeOn:{_isEyeModeOn}, IsSchedule:{_isMyScheduleOn}, isInschedule:{_bInSchedule}, intervalTime: {interval}");
        }

        /// <summary>
        /// Watcher threads call this on each registry change. It returns early when all five
        /// permission values match the previous ones, so unrelated changes in the watched keys do
        /// nothing. Permission counts as granted when device and service are Allow and any one of
        /// the other three is Allow. Then, with the schedule on, location is fetched and the
        /// schedule recomputed in a task. On denial, the sunrise and sunset strings are cleared.
        /// </summary>
        public void UpdateLocationMonitor()
        {
            // _locationLock stops concurrent watcher threads from comparing and replacing
            // _curPermission at the same time.
            lock (_locationLock)
            {
                try
                {
                    var t = LocationPermissionCheck.GetDetailedLocationPermission();
                    LogUtil.Logger.Info($"Location permission: device:{t.Item1} service:{t.Item2} vantage:{t.Item3} vantage beta:{t.Item4} vantage LE:{t.Item5}");
                    if (_curPermission == null)
                    {
                        _curPermission = t;
                    }
                    else
                    {
                        if (_curPermission.Item1 == t.Item1 && _curPermission.Item2 == t.Item2 && _curPermission.Item3 == t.Item3 && _curPermission.Item4 == t.Item4 && _curPermission.Item5 == t.Item5)
                        {
                            return;
                        }
                        else
                        {
                            _curPermission = t;
                        }
                    }
                    if ((_curPermission.Item1 == LocationPermissionCheck.LocationPermission.Allow)
                        && (_curPermission.Item2 == LocationPermissionCheck.LocationPermission.Allow)
                        && (_curPermission.Item3 == LocationPermissionCheck.LocationPermission.Allow || _curPermission.Item4 == LocationPermissionCheck.LocationPermission.Allow || _curPermission.Item5 == LocationPermissionCheck.LocationPermission.Allow))
                    {
                        _bLocationPermission = true;
                        if (_isMyScheduleOn)
                        {
                            SunTimes.Instance.GetLatitude();
                            _bLocationInit = false;
                            new Task(() =>
                            {
                                int loclsum = 100;
                                while (loclsum > 0)
                                {
                                    if (SunTimes.Instance.MLatitude == 360 && SunTimes.Instance.MLongitude == 360)
                                    {
                                        loclsum--;
                                        Thread.Sleep(200);
                                    }
                                    else
                                    {
                                        LogUtil.Logger.Info($"latitude:{SunTimes.Instance.MLatitude}, longitude: {SunTimes.Instance.MLongitude}");
                                        break;
                                    }
                                }
                                _bLocationInit = true;
                                lock (UpdateLock)
                                {
                                    UpdateSunsetSunRise();
                                }
                            }).Start();
                        }
                    }
                    else
                    {
                        _bLocationPermission = false;
                        _strSunrise = string.Empty;
                        _strSunset = string.Empty;
                    }
                }
                catch (Exception exc)
                {
                    LogUtil.Logger.Error("UpdateLocationMonitor exception: " + exc.Message);
                }
            }
        }

        // Initialization (first time to run, update from previous dirt, and monitoring...)

        // Read settings Initialize local variables
        public void GetRegSettings()
        {
            // Loads persisted state from addinRegPath. If the key is absent, it only checks
            // location permission and creates the key with FirstRun set to False. Stored temp
            // values outside 3400 to _nOOBEValueFor3 are deleted, and the in-memory defaults are
            // kept.
            using (RegistryKey rKey = Registry.CurrentUser.OpenSubKey(addinRegPath, true))
            {
                if (rKey != null)
                {
                    double currentCt = 0;
                    if (_isIntelIGCLSupport || _isIntelCUISupport)
                    {
                        currentCt = _intelInterfaceClient.GetColorTemperature();
                        // A zero reading from _intelInterfaceClient marks _isSetFailed, so the
                        // next schedule or eye care switch sends the value again.
                        if (currentCt == 0)
                        {
                            _isSetFailed = true;
                        }
                    }
                    else if (_isAMDSupport)
                    {
                        currentCt = _adlInterfaceClient.GetColorTemperature();
                    }

                    _isMyScheduleOn = (int)rKey.GetValue(regMyScheduleState, 0) == 1;
                    _userSetECMStatus = (int)rKey.GetValue(regUserSetStatus, 0) == 1;
                    _isYB9UserSet = (int)rKey.GetValue(regYB9UserSet, 0) == 1;
                    _bUIVersionFourX = (int)rKey.GetValue(regUIVersionFourX, 0) == 1;
                    if (_isMyScheduleOn)
                    {
                        // Clearing the flag first forces StartTimeChangeMonitor to add the
                        // handler.
                        _isSetTimeChangeEvent = false;
                        StartTimeChangeMonitor();
                    }
                    CommonRequest.RequestKeepAlive();
                    // Session events are registered here only in the run that first wrote
                    // regECMUpgradeDone.
                    if (_isMyScheduleOn && _pluginToAddinOnceLabel)
                    {
                        RegisterUndelayedSessionChangeEvent(true);
                    }
                    // -1 marks a missing value. It fails the range checks below, and DeleteValue
                    // is asked not to throw when the value is already absent.
                    int tempusersetValue = (int)rKey.GetValue(regTempuserSet, -1);
                    int tempDisplayValue = (int)rKey.GetValue(regTempDisplay, -1);
                    _isEyeModeOn = (int)rKey.GetValue(regEyeModeState, 0) == 1;
                    _bVersion3 = (string)rKey.GetValue(regVersion3, string.Empty) == "True" ? true : false;
                    _effectLabel = (int)rKey.GetValue(regEffectLabel, 0);
                    _isUserIntervention = (int)rKey.GetValue(regIsUserIntervention, 0) == 1;
                    // Without the 4.x flag, the 4.x target follows the regular temp value, or 4500
                    // when there is none. With the flag set, the dedicated FourX value is used,
                    // defaulting to 4500.
                    if (_bUIVersionFourX == false)
                    {
                        if (tempusersetValue == -1)
                        {
                            _nFourXUserSetColor = DEFAULTECMVALUE;
                        }
                        else
                        {
                            _nFourXUserSetColor = tempusersetValue;
                        }
                    }
                    else
                    {
                        _nFourXUserSetColor = (int)rKey.GetValue(regFourXTempuserSet, 4500);
                    }
                    // Values are floored to hundreds: 4537 becomes 4500. In 3.x the display value
                    // is kept separate, and the value reaches _nUserSetColor only when eye care is
                    // on. The legacy path writes all three fields, except that the display value
                    // is left alone when eye care is on and set by the user.
                    if (tempusersetValue >= 3400 && tempusersetValue <= _nOOBEValueFor3)
                    {
                        tempusersetValue = tempusersetValue / 100 * 100;
                        if (_bVersion3)
                        {
                            _nUserSetECMColor = tempusersetValue;
                            //3.x ui, display CT is the same as user set CT
                            if (_isEyeModeOn)
                            {
                                _nUserSetColor = tempusersetValue;
                            }
                        }
                        else
                        {
                            if (_isEyeModeOn == false || (_isEyeModeOn && _userSetECMStatus == false))
                            {
                                _nUserSetDisplayColor = tempusersetValue;
                            }
                            _nUserSetECMColor = tempusersetValue;
                            _nUserSetColor = tempusersetValue;
                        }
                    }
                    else
                    {
                        rKey.DeleteValue(regTempuserSet, false);
                    }
                    // The display value gets the same floor. In 3.x it becomes _nUserSetColor only
                    // with eye care off. The legacy path copies it there regardless, overriding
                    // the temp value set above.
                    if (tempDisplayValue >= 3400 && tempDisplayValue <= _nOOBEValueFor3)
                    {
                        tempDisplayValue = tempDisplayValue / 100 * 100;
                        if (_bVersion3)
                        {
                            _nUserSetDisplayColor = tempDisplayValue;
                            if (!_isEyeModeOn)
                            {
                                _nUserSetColor = tempDisplayValue;
                            }
                        }
                        else
                        {
                            _nUserSetColor = tempDisplayValue;
                            _nUserSetDisplayColor = tempDisplayValue;
                        }
                    }
                    else
                    {
                        rKey.DeleteValue(regTempDisplay, false);
                    }

                    // FirstRun is stored as a string, and a missing value defaults to True. So the
                    // first load with an existing key writes False and calls
                    // SetImmediateButton(false) once.
                    _bFirstRun = ((string)rKey.GetValue(regFirstRun, _bFirstRun.ToString()) == "True") ? true : false;
                    if (_bFirstRun)
                    {
                        _bFirstRun = false;
                        rKey.SetValue(regFirstRun, _bFirstRun.ToString());
                        SetImmediateButton(false);
                    }
                    rKey.Close();
                    // Passing the live reading lets GetLocationPermission tell, when permission is
                    // denied, whether eye care is actually on screen.
                    GetLocationPermission((int)currentCt);
                    // The value the display should show now. Examples: the 4.x UI with eye care on
                    // and a FourX value of 5200 gives 5200; the legacy UI with eye care on gives
                    // 4500; 3.x with eye care off gives _nUserSetDisplayColor.
                    int setCt = _bVersion3 ? (_isEyeModeOn ? _nUserSetECMColor : _nUserSetDisplayColor) : (_bUIVersionFourX ? (_isEyeModeOn ? _nFourXUserSetColor : DEFAULTOOBE) : (_isEyeModeOn ? DEFAULTECMVALUE : _nUserSetColor));
                    InitUpdateYB9CT(setCt);
                    LogUtil.Logger.Info($"current ct: {currentCt}, user set ct: {setCt}");
                }
                else
                {
                    GetLocationPermission();
                    _bFirstRun = false;
                    using (RegistryKey rKey1 = Registry.CurrentUser.CreateSubKey(addinRegPath))
                    {
                        if (rKey1 != null)
                        {
                            rKey1.SetValue(regFirstRun, _bFirstRun.ToString());
                            rKey1.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Broadcasts the current state as a custom event whose arguments are the JSON of
        /// GetECMStatusResponse, so listeners also see changes made by the schedule or a hotkey.
        /// </summary>
        public void SyncECMStatus()
        {
            LogUtil.Logger.Info("----------SyncECMStatus to UI-------");
            var ECMStatus = new Event()
            {
                Name = "SystemManagement.VisionProtection.ECMUpdateEvent",
                EventArgs = new PayloadTypes.EyeCareMode.ECMUpdateEventArgs()
                {
                    updateData = GetECMStatusResponse()
                }.ToJson()
            };
            LogUtil.Logger.Info("SyncECMStatus EventArgs: " + ECMStatus.EventArgs);
            EventHelper.FireCustomEvent(ECMStatus);
        }

        /// <summary>
        /// Builds the same list as GetCurrentSettings, with two differences: APICapability ignores
        /// _isThinkOrGaming, and the color choice follows _bVersion3 instead of the request
        /// version. On an exception the response comes back with List unset.
        /// </summary>
        private PayloadTypes.EyeCareMode.CTempSettingsResponse GetECMStatusResponse()
        {
            var RespData = new PayloadTypes.EyeCareMode.CTempSettingsResponse();
            try
            {
                bool currentECM = _isEyeModeOn;
                string strCapability = _vGADriverAttributes.GetVGADriverAvailable() ? "Support" : "NotAvailable";
                RespData.List = new PayloadTypes.EyeCareMode.SettingList()
                {
                    Items = new List<PayloadTypes.EyeCareMode.Setting>()
                    {
                        GetSingleSetting (varCapability, strCapability),
                        GetSingleSetting (varAPICapability, (_isIntelIGCLSupport || _isIntelCUISupport || _isAMDSupport) ? "True" : "False"),
                        GetSingleSetting (varOOBEValue, _nOOBEValueFor3.ToString ()),
                        GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarEyeModeState, currentECM.ToString ()),
                        GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarMyScheduleState, _isMyScheduleOn ? "True" : "False"),
                        GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarInSchedule, _bInSchedule ? "True" : "False"),
                        GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarSunsetTime, _strSunset),
                        GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarSunriseTime, _strSunrise),
                        GetSingleSetting (PayloadTypes.EyeCareMode.CTempContractConstants.Get.VarColorTemperature, _bVersion3 ? _nUserSetECMColor.ToString () : _bUIVersionFourX ? _nFourXUserSetColor.ToString () : currentECM ? DEFAULTECMVALUE.ToString () : _nUserSetColor.ToString ()),
                        GetSingleSetting (varDisplayCT, _nUserSetDisplayColor.ToString ())
                    }
                };
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Info(exc.Message);
            }
            return RespData;
        }

        /// <summary>
        /// Permission check at start-up. It stores the tuple for later comparison by
        /// UpdateLocationMonitor and, when permission is granted with the schedule on, starts the
        /// same location fetch task. On denial it clears sunrise and sunset and turns off eye care
        /// that the schedule turned on. It uses SetEyeMode when ct equals the eye care target, and
        /// otherwise only clears the flag and saves EyeModeState. The default 6500 applies when the
        /// add-in key was missing.
        /// </summary>
        private void GetLocationPermission(int ct = 6500)
        {
            try
            {
                var t = LocationPermissionCheck.GetDetailedLocationPermission();
                LogUtil.Logger.Info($"Location permission: device:{t.Item1} service:{t.Item2} vantage:{t.Item3} vantage beta:{t.Item4} vantage LE:{t.Item5}");
                _curPermission = t;
                if ((_curPermission.Item1 == LocationPermissionCheck.LocationPermission.Allow)
                        && (_curPermission.Item2 == LocationPermissionCheck.LocationPermission.Allow)
                        && (_curPermission.Item3 == LocationPermissionCheck.LocationPermission.Allow || _curPermission.Item4 == LocationPermissionCheck.LocationPermission.Allow || _curPermission.Item5 == LocationPermissionCheck.LocationPermission.Allow))
                {
                    _bLocationPermission = true;
                    if (_isMyScheduleOn)
                    {
                        SunTimes.Instance.GetLatitude();
                        _bLocationInit = false;
                        new Task(() =>
                        {
                            int loclsum = 100;
                            while (loclsum > 0)
                            {
                                if (SunTimes.Instance.MLatitude == 360 && SunTimes.Instance.MLongitude == 360)
                                {
                                    loclsum--;
                                    Thread.Sleep(200);
                                }
                                else
                                {
                                    LogUtil.Logger.Info($"latitude:{SunTimes.Instance.MLatitude}, longitude: {SunTimes.Instance.MLongitude}");
                                    break;
                                }
                            }
                            _bLocationInit = true;
                            lock (UpdateLock)
                            {
                                UpdateSunsetSunRise();
                            }
                        }).Start();
                    }
                }
                else
                {
                    _bLocationPermission = false;
                    _strSunrise = string.Empty;
                    _strSunset = string.Empty;
                    if (_isEyeModeOn && _userSetECMStatus == false)
                    {
                        if (ct == _nUserSetECMColor)
                        {
                            SetEyeMode(false);
                        }
                        else
                        {
                            _isEyeModeOn = false;
                            // 3.x falls back to the display value, while the legacy path keeps
                            // _nUserSetColor as it is.
                            _nUserSetColor = _bVersion3 ? _nUserSetDisplayColor : _nUserSetColor;
                            using (RegistryKey rKey3 = Registry.CurrentUser.CreateSubKey(addinRegPath))
                            {
                                if (rKey3 != null)
                                {
                                    rKey3.SetValue(regEyeModeState, _isEyeModeOn ? 1 : 0);
                                    rKey3.Close();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error($"get location permission exception: " + exc.Message);
            }
        }

        /// <summary>
        /// The apply worker. It waits on _hNotify or _hTerminate. On a notify it snapshots CTs,
        /// reads the live value from the supported client, puts that reading into slot 1 and sends
        /// slots 0 and 1 to SetColorTemperature. _hTerminate, or the absence of a supported client,
        /// ends the loop and disposes _hNotify.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private void WaitSettingsChanged()
        {
            try
            {
                // Auto reset: several Set calls made before the worker wakes collapse into one
                // pass, which uses the latest CTs.
                using (_hNotify = new EventWaitHandle(false, EventResetMode.AutoReset))
                {
                    WaitHandle[] threadevents = new WaitHandle[]
                        {
                            _hNotify,
                             _hTerminate // Terminate thread
                        };

                    while (true)
                    {
                        // WaitAny returns the index of the signaled handle, 0 for _hNotify and 1
                        // for _hTerminate. When both are set, the lower index is returned.
                        int threadIndex = EventWaitHandle.WaitAny(threadevents);

                        if (threadIndex == 0)
                        {
                            // Cloned because the getter returns the shared array, which callers
                            // may overwrite while this pass runs.
                            int[] cts = (int[])CTs.Clone();
                            var currentCt = 0;
                            if (_isIntelIGCLSupport || _isIntelCUISupport)
                            {
                                currentCt = (int)_intelInterfaceClient.GetColorTemperature();
                                // A zero reading triggers one UnInitialize and Initialize cycle.
                                // If the reading is still zero, the queued pair is sent unchanged
                                // and _isSetFailed is marked.
                                if (currentCt == 0)
                                {
                                    LogUtil.Logger.Info("Intel - Get Color Temperature failed, ReInitialize");
                                    _intelInterfaceClient.UnInitialize();
                                    _intelInterfaceClient.Initialize();
                                    currentCt = (int)_intelInterfaceClient.GetColorTemperature();
                                    if (currentCt == 0)
                                    {
                                        _intelInterfaceClient.SetColorTemperature(cts[0], cts[1]);
                                        LogUtil.Logger.Info($"_intelInterfaceClient.GetColorTemperature: {(int)_intelInterfaceClient.GetColorTemperature()}");
                                        _isSetFailed = true;
                                    }
                                }
                                //For 4.x UI, If Eye Care OFF , and Cui Interface is not usable, don't fall back to read hardware methods, keep the status = off. 
                                if (currentCt == -1 && !_bUIVersionFourX)
                                {
                                    // Example: 3.x with eye care on and a target of 4800 uses 4800
                                    // in place of the -1 reading.
                                    currentCt = _isEyeModeOn ? _nUserSetECMColor : _nUserSetDisplayColor;
                                }
                            }
                            else if (_isAMDSupport)
                            {
                                currentCt = (int)_adlInterfaceClient.GetColorTemperature();
                            }
                            else
                            {
                                // With no supported client, the worker returns, which ends the
                                // using block and disposes _hNotify.
                                LogUtil.Logger.Info("ECM is not supported!");
                                return;
                            }

                            // Example: CTs {4500, 6500, 0} with a live reading of 5000 sends
                            // (4500, 5000).
                            if (currentCt != cts[1])
                            {
                                cts[1] = currentCt;
                            }

                            if (_isIntelIGCLSupport || _isIntelCUISupport)
                            {
                                _intelInterfaceClient.SetColorTemperature(cts[0], cts[1]);
                            }
                            else if (_isAMDSupport)
                            {
                                _adlInterfaceClient.SetColorTemperature(cts[0], cts[1]);
                            }
                            else
                            {
                                return;
                            }
                            LogUtil.Logger.Info($"set Color {cts[0]}, {cts[1]}");
                        }
                        else if (threadIndex == 1)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("WaitSettingsChanged exception: " + exc.Message);
            }
        }

        /// <summary>
        /// Marks the supported client's get call as working only when its reading is within 3400 to
        /// 6500 inclusive; 0 or 7000, for example, marks it failed. Only the first supported
        /// client, in IGCL, CUI, AMD order, is checked.
        /// </summary>
        private void UpdateGetColorTempLabel()
        {
            if (_isIntelIGCLSupport)
            {
                int currentCt = (int)_intelInterfaceClient.GetColorTemperature();
                if (currentCt < DEFAULTMINIMUN || currentCt > DEFAULTOOBE)
                {
                    LogUtil.Logger.Info("IntelIGCL GetColorTemperature fail！");
                    _isIntelIGCLGetCTSuccess = false;
                }
                else
                {
                    LogUtil.Logger.Info("IntelIGCL GetColorTemperature success！");
                    _isIntelIGCLGetCTSuccess = true;
                }
            }
            else if (_isIntelCUISupport)
            {
                int currentCt = (int)_intelInterfaceClient.GetColorTemperature();
                if (currentCt < DEFAULTMINIMUN || currentCt > DEFAULTOOBE)
                {
                    LogUtil.Logger.Info("IntelCUI GetColorTemperature fail！");
                    _isIntelCUIGetCTSuccess = false;
                }

                else
                {
                    LogUtil.Logger.Info("IntelCUI GetColorTemperature success！");
                    _isIntelCUIGetCTSuccess = true;
                }
            }
            else if (_isAMDSupport)
            {
                int currentCt = (int)_adlInterfaceClient.GetColorTemperature();
                if (currentCt < DEFAULTMINIMUN || currentCt > DEFAULTOOBE)
                {
                    LogUtil.Logger.Info("AMD GetColorTemperature fail！");
                    _isAMDGetCTSuccess = false;
                }
                else
                {
                    LogUtil.Logger.Info("AMD GetColorTemperature success！");
                    _isAMDGetCTSuccess = true;
                }
            }
        }

        private void InitializeVGADriverAttributesInterface()
        {
            if (_vGADriverAttributes == null)
            {
                _vGADriverAttributes = new PlatformInterface.CVGADriverAttributes();
            }
        }

        /// <summary>
        /// Creates each client once and initializes both. Repeated calls reuse the objects but call
        /// Initialize again.
        /// </summary>
        private void InitializeInterface()
        {
            if (_intelInterfaceClient == null)
            {
                _intelInterfaceClient = new PlatformInterface.IntelInterfaceClient();
            }
            if (_adlInterfaceClient == null)
            {
                _adlInterfaceClient = new PlatformInterface.ADLInterfaceClient();
            }

            int nRet = _intelInterfaceClient.Initialize();
            // A result of 0 enables the IGCL path. A result of 1 enables the CUI path only on
            // allow-listed machines with build 22000 or newer, yet still counts as initialized so
            // that the destructor uninitializes it. Any other result leaves both
            // _intelInterfaceClient support flags false.
            if (nRet == 0)
            {
                LogUtil.Logger.Info("IntelIGCLInterfaceClient Init Success!");
                _isIntelIGCLSupport = true;
                _intelInitializeSuccess = true;
            }
            else if (nRet == 1)
            {
                LogUtil.Logger.Info("CuiInterfaceClient Init Success!");
                _isInAllowList = MachineAllowList.IsMachineInAllowList();
                if (_isInAllowList && IsWindows11OrGreater())
                {
                    LogUtil.Logger.Info("IntelCUIInterface Support!");
                    _isIntelCUISupport = true;
                }
                _intelInitializeSuccess = true;
            }
            // _isAMDSupport needs both a 0 from Initialize and a passing CheckDriverVersion.
            // _amdInitializeSuccess only needs the 0.
            if (_adlInterfaceClient.Initialize() == 0)
            {
                LogUtil.Logger.Info("AdlInterfaceClient Init Success!");
                _isAMDDriverVersionMeet = _adlInterfaceClient.CheckDriverVersion();
                if (_isAMDDriverVersionMeet)
                {
                    LogUtil.Logger.Info("AMD Graphics Card Driver Version >= 20.50");
                    _isAMDSupport = true;
                }
                _amdInitializeSuccess = true;
            }
        }

        // Init
        private void Init()
        {
            // Start-up order: whitelist machines reset through ColorCalibration once, and other
            // machines that are not ThinkOrGaming initialize the clients. With a supported client,
            // _hTerminate is created before the worker starts because the worker waits on it.
            // Registry migration and the upgrade label run before GetRegSettings, which reads what
            // they wrote.
            LogUtil.Logger.Info("Night Light Entry!");
            try
            {
                _isInWhiteList = WhiteList.GetVersionSupported();
                _isThinkOrGaming = MachineInfoAgent.IsThinkOrGaming();
                _isYB9 = MachineInfoAgent.IsYB9();
                InitializeVGADriverAttributesInterface();
                if (_isInWhiteList)
                {
                    if (_colorCalibration == null)
                    {
                        _colorCalibration = new ColorCalibration();
                    }
                    // The whitelist reset runs once per user, because WhitelistResetDone records
                    // it in regIsWhitelistReset.
                    if (GetWhitelistResetDoneLabel() == false)
                    {
                        ResetForWhiteList();
                    }
                }
                if (!_isInWhiteList && !_isThinkOrGaming)
                {
                    InitializeInterface();
                    UpdateGetColorTempLabel();
                }
                if (!_isThinkOrGaming)
                {
                    if (_isIntelIGCLSupport || _isIntelCUISupport || _isAMDSupport)
                    {
                        _hTerminate = new EventWaitHandle(false, EventResetMode.ManualReset);
                        new Thread(() =>
                        {
                            WaitSettingsChanged();
                        }).Start();
                        UpdateRegisterFromPlugin();
                        UpdateBGRegisterFromPlugin();
                        SetECMUpgradeLabel();
                        GetRegSettings();
                        // Must run before any SetMySchedule(true), whose watcher threads index
                        // locationRegInfoList 0 to 4.
                        FillLocationRegInfo();
                        // Makes sure the BG key exists, so later BG3.X requests find it.
                        using (RegistryKey rKey4 = Registry.CurrentUser.CreateSubKey(addinRegBGPath))
                        {
                            if (rKey4 != null)
                            {
                                rKey4.Close();
                            }
                        }
                        if (_isYB9)
                        {
                            SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);
                        }
                        if (_isMyScheduleOn)
                        {
                            SetUpdateSunRiseSunSetTimer();
                        }
                        LogUtil.Logger.Info($"OOBEValueFor3: {_nOOBEValueFor3} bPrevious3: {_bVersion3} EyeMode State {_isEyeModeOn}, UserSetColor {_nUserSetColor}, UserSetECMColor: {_nUserSetECMColor}, MySchedule {_isMyScheduleOn}");
                    }
                }
                // When the gaming UI should not show, the clients and settings are loaded again,
                // and ResetForGamingBlackList may restore the defaults.
                if (!MachineInfoAgent.ShouldGamingShowECMUI())
                {
                    InitializeInterface();
                    GetRegSettings();
                    ResetForGamingBlackList();
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("NightLigh Init exception: " + exc.Message);
            }
        }

        // Reset whitelist
        private void ResetForWhiteList()
        {
            LogUtil.Logger.Info("ResetForWhiteList Entry！");
            // Reads through ColorCalibration and sends 6500 only when the reading differs, then
            // records that the reset is done.
            double currentCT = _colorCalibration.GetColorTemperature(true);
            if ((int)currentCT != DEFAULTOOBE)
            {
                _colorCalibration.SetColorTemperature(DEFAULTOOBE, (int)currentCT, 1);
            }
            WhitelistResetDone();
        }

        private void SetUpdateSunRiseSunSetTimer()
        {
            // The timer is created once; a second call while it exists does nothing.
            if (_mUpdateSunRiseSunSetTimer == null)
            {
                _mUpdateSunRiseSunSetTimer = new System.Timers.Timer();
                _mUpdateSunRiseSunSetTimer.Elapsed += new ElapsedEventHandler(UpdateSunRiseSunSetTimerEvent);
                // 1.8e+6 ms is 30 minutes. AutoReset keeps the timer recurring until
                // ResetUpdateSunRiseSunSetTimer disposes it.
                _mUpdateSunRiseSunSetTimer.Interval = 1.8e+6;
                _mUpdateSunRiseSunSetTimer.AutoReset = true;
                _mUpdateSunRiseSunSetTimer.Enabled = true;
            }
        }

        private void ResetUpdateSunRiseSunSetTimer()
        {
            if (_mUpdateSunRiseSunSetTimer != null)
            {
                _mUpdateSunRiseSunSetTimer.Dispose();
                _mUpdateSunRiseSunSetTimer = null;
            }
        }

        private void UpdateSunRiseSunSetTimerEvent(Object source, ElapsedEventArgs e)
        {
            LogUtil.Logger.Info("UpdateSunRiseSunSetTimerEvent Work");
            UpdateSunsetSunRise();
        }

        private PayloadTypes.EyeCareMode.Setting GetSingleSetting(string key, string value)
        {
            return new PayloadTypes.EyeCareMode.Setting
            {
                Key = key,
                Value = value
            };
        }

        /// <summary>
        /// Accepts values from 3400 to _nOOBEValueFor3 inclusive. For example, 3399 or 6600 is
        /// ignored with a log entry. A valid value is queued through UpdateColorTemp and saved by
        /// UpdateReg, and exceptions are swallowed.
        /// </summary>
        private void SetColorTemp(int temp, bool isECM = true)
        {
            try
            {
                if (temp < DEFAULTMINIMUN || temp > _nOOBEValueFor3)
                {
                    LogUtil.Logger.Info($"Receive value out of range {temp}, don't do anything");
                    return;
                }
                UpdateColorTemp(temp, isECM);
                UpdateReg();
            }
            catch (Exception)
            {
                // do nothing
            }
        }

        /// <summary>
        /// Switches eye care. The legacy path queues the pair on every call. The 3.x and 4.x path
        /// queues only on an actual change or after _isSetFailed, then moves _nUserSetColor to the
        /// value for the new mode. Each call logs a metric first, and a completed call ends in
        /// UpdateReg, which puts _errorCode back to 0 after the -1 set here.
        /// </summary>
        private void SetEyeMode(bool enabled, bool bdelay = false, bool fromBG = false)
        {
            _errorCode = -1;
            ECMMetricsData(enabled);
            try
            {
                bdelay = _bRemove;
                if (!_bVersion3 && !_bUIVersionFourX)
                {
                    if (enabled)
                    {
                        _isEyeModeOn = true;
                        CTs = new int[] { this._nUserSetECMColor, this._nUserSetColor, _bRemove ? 1 : 0 };
                    }
                    else
                    {
                        _isEyeModeOn = false;
                        CTs = new int[] { DEFAULTOOBE, this._nUserSetColor, _bRemove ? 1 : 0 };
                        _nUserSetDisplayColor = DEFAULTOOBE;
                    }

                    if (_hNotify != null)
                    {
                        LogUtil.Logger.Info("SetEyeMode::Set ColorTemperature 1");
                        _hNotify.Set();
                    }
                }
                else // 3.x
                {
                    if (enabled)
                    {
                        if (!_isEyeModeOn || _isSetFailed)
                        {
                            _isSetFailed = false;
                            if (_bUIVersionFourX)
                            {
                                // 4.x sends its own target, with 6500 as the second value.
                                CTs = new int[] { _nFourXUserSetColor, DEFAULTOOBE, _bRemove ? 1 : 0 };
                            }
                            else
                            {
                                CTs = new int[] { _nUserSetECMColor, _nUserSetColor, _bRemove ? 1 : 0 };
                            }
                            if (_hNotify != null)
                            {
                                LogUtil.Logger.Info("SetEyeMode::Set ColorTemperature 2");
                                _hNotify.Set();
                            }
                        }
                        _isEyeModeOn = true;
                        _nUserSetColor = _nUserSetECMColor;
                    }
                    else
                    {
                        if (_isEyeModeOn || _isSetFailed)
                        {
                            _isSetFailed = false;
                            // A switch-off from a background request also resets the display value
                            // to 6500, so the off state restores the default.
                            if (fromBG)
                            {
                                _nUserSetDisplayColor = DEFAULTOOBE;
                            }
                            if (_bUIVersionFourX)
                            {
                                CTs = new int[] { DEFAULTOOBE, _nFourXUserSetColor, _bRemove ? 1 : 0 };
                            }
                            else
                            {
                                CTs = new int[] { _nUserSetDisplayColor, _nUserSetColor, _bRemove ? 1 : 0 };
                            }
                            if (_hNotify != null)
                            {
                                LogUtil.Logger.Info("SetEyeMode::Set ColorTemperature 3");
                                _hNotify.Set();
                            }
                        }
                        _isEyeModeOn = false;
                        _nUserSetColor = _nUserSetDisplayColor;
                    }
                }
                UpdateReg();
                LogUtil.Logger.Info($"SetEyeCareMode: Version 3 : {_bVersion3}, EyeMode State {_isEyeModeOn}, nUserSetColor {_nUserSetColor}, nUserSetECMColor {_nUserSetECMColor} nUserSetDisplayColor {_nUserSetDisplayColor} mySchedule {_isMyScheduleOn}, In Schedule {_bInSchedule}, _nFourXUserSetColor {_nFourXUserSetColor}, _bUIVersionFourX {_bUIVersionFourX}");
            }
            catch (Exception)
            {
                // do nothing
            }
        }

        /// <summary>
        /// Turns the schedule on or off. Off removes session events, aborts the watcher threads,
        /// stops time change handling, disposes both timers and switches off eye care that the
        /// schedule turned on. On starts the watchers, time change handling, a location fetch task
        /// that recomputes the schedule, and the 30-minute refresh. Both directions end with
        /// UpdateReg.
        /// </summary>
        private void SetMySchedule(bool value)
        {
            LogUtil.Logger.Info("SetMySchedule Entry");
            _errorCode = -1;
            _isMyScheduleOn = value;
            LogUtil.Logger.Info($"RequestKeepAlive, MyScheduleState is : {_isMyScheduleOn}");
            CommonRequest.RequestKeepAlive();
            if (_bDegrade)
            {
                // After leaving 3.x, the eye care state is inferred: it is on exactly when
                // _nUserSetColor equals 4500.
                _isEyeModeOn = (_nUserSetColor == DEFAULTECMVALUE);
            }
            if (value == false)
            {
                LogUtil.Logger.Info("SetMySchedule RegisterUndelayedSessionChangeEvent");
                RegisterUndelayedSessionChangeEvent(false);
                StopLocationRegMonitorThreads();
                EndTimeChangeMonitor();
                _bInSchedule = false;
                if (_mScheduleTimer != null)
                {
                    _mScheduleTimer.Dispose();
                    _mScheduleTimer = null;
                }
                // Only eye care that the schedule turned on is switched off; an on state set by
                // the user stays.
                if (_isEyeModeOn && !_userSetECMStatus)
                {
                    SetEyeMode(false);
                    SyncECMStatus();
                }
                ResetUpdateSunRiseSunSetTimer();
            }
            else
            {
                LogUtil.Logger.Info("SetMySchedule RegisterUndelayedSessionChangeEvent");
                RegisterUndelayedSessionChangeEvent(true);
                // Starts five watcher threads on the keys from FillLocationRegInfo. Calling this
                // again builds new threads in the same slots.
                CreateAndStartLocationRegMonitor();
                StartTimeChangeMonitor();
                SunTimes.Instance.GetLatitude();
                _bLocationInit = false;
                new Task(() =>
                {
                    int loclsum = 100;
                    while (loclsum > 0)
                    {
                        if (SunTimes.Instance.MLatitude == 360 && SunTimes.Instance.MLongitude == 360)
                        {
                            loclsum--;
                            Thread.Sleep(200);
                        }
                        else
                        {
                            LogUtil.Logger.Info($"latitude:{SunTimes.Instance.MLatitude}, longitude: {SunTimes.Instance.MLongitude}");
                            break;
                        }
                    }
                    _bLocationInit = true;
                    lock (UpdateLock)
                    {
                        UpdateSunsetSunRise();
                    }
                }).Start();
                SetUpdateSunRiseSunSetTimer();
            }
            UpdateReg();
        }

        private void CreateAndStartLocationRegMonitor()
        {
            CreateLocationRegMonitorThreads();
            StartLocationRegMonitorThreads();
        }

        /// <summary>
        /// Builds one thread per slot without starting it. Each thread opens its key with Notify
        /// plus the stored view flag, arms an asynchronous change notification on the whole
        /// subtree, and loops. A change runs UpdateLocationMonitor and re-arms the notification,
        /// because each registration signals only once, and _hTerminate ends the loop. An empty
        /// Dirt or a failed open ends the thread at once.
        /// </summary>
        private void CreateLocationRegMonitorThreads()
        {
            try
            {
                for (int i = 0; i < 5; i++)
                {
                    // Copies i so that each closure keeps its own index instead of the final loop
                    // value.
                    int threadID = i;
                    locationMonitorThreads[i] = new Thread(() =>
                    {
                        try
                        {
                            // If FillLocationRegInfo has not run, this indexing throws, and the
                            // outer catch logs it and ends that thread.
                            if (string.IsNullOrWhiteSpace(locationRegInfoList[threadID].Dirt))
                            {
                                return;
                            }

                            IntPtr hkey = IntPtr.Zero;
                            int notifyFilter = REG_NOTIFY_CHANGE_NAME | REG_NOTIFY_CHANGE_ATTRIBUTES | REG_NOTIFY_CHANGE_LAST_SET | REG_NOTIFY_CHANGE_SECURITY;

                            int res = PInvokeHelper.RegOpenKeyEx(locationRegInfoList[threadID].Hive, locationRegInfoList[threadID].Dirt,
                                PInvokeHelper.RegOption.NonVolatile, PInvokeHelper.RegSAM.Notify | locationRegInfoList[threadID].RegSam, ref hkey);
                            LogUtil.Logger.Info($"**********start reg monitor: {res} {locationRegInfoList[threadID].Hive} {locationRegInfoList[threadID].RegSam} {locationRegInfoList[threadID].Dirt}");

                            if (res == 0)
                            {
                                try
                                {
                                    using (AutoResetEvent handle = new AutoResetEvent(false))
                                    {
                                        WaitHandle[] evts = new WaitHandle[] { handle, _hTerminate };

                                        // The event's raw handle goes to the native call. With
                                        // asynchronous set to true, the call returns at once and
                                        // the event is signaled on the next change.
                                        PInvokeHelper.RegNotifyChangeKeyValue(hkey, true, notifyFilter, handle.SafeWaitHandle.DangerousGetHandle(), true /*asynchronous*/);
                                        while (true)
                                        {
                                            // Index 0 means the watched key changed, and index 1
                                            // means _hTerminate was set.
                                            int obj = EventWaitHandle.WaitAny(evts);
                                            if (obj == 0)
                                            {
                                                UpdateLocationMonitor();
                                                PInvokeHelper.RegNotifyChangeKeyValue(hkey, true, notifyFilter, handle.SafeWaitHandle.DangerousGetHandle(), true /*asynchronous*/);
                                            }
                                            else if (obj == 1)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogUtil.Logger.Error("Location Reg Notify exception:" + ex.Message);
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            LogUtil.Logger.Error(" CreateLocationRegMonitorThreads exception:" + exc.Message);
                        }
                    });
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("CreateLocationRegMonitorThreads exception: " + exc.Message);
            }
        }

        private void StartLocationRegMonitorThreads()
        {
            try
            {
                for (int i = 0; i < 5; i++)
                {
                    locationMonitorThreads[i].Start();
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("StartLocationRegMonitorThreads exception: " + exc.Message);
            }
        }

        /// <summary>
        /// Aborts each slot in turn. The catch wraps the whole loop, so the first failure, such as
        /// an empty slot, stops the remaining aborts.
        /// </summary>
        private void StopLocationRegMonitorThreads()
        {
            try
            {
                if (locationMonitorThreads != null)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        locationMonitorThreads[i].Abort();
                    }
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("StopLocationRegMonitorThreads exception: " + exc.Message);
            }
        }

        /// <summary>
        /// Adds the five watch targets in slot order: the device key under HKLM in the 64-bit view,
        /// then four per-user keys in the 32-bit view. Each call appends, so the threads use only
        /// the first five entries.
        /// </summary>
        private void FillLocationRegInfo()
        {
            try
            {
                locationRegInfoList.Add(new LocationMonitorRegInfo()
                {
                    Hive = HKEY_LOCAL_MACHINE,
                    Dirt = LocationPermissionCheck.strDeviceRS,
                    RegSam = PInvokeHelper.RegSAM.WOW64_64Key
                });
                locationRegInfoList.Add(new LocationMonitorRegInfo()
                {
                    Hive = HKEY_CURRENT_USER,
                    Dirt = LocationPermissionCheck.strServiceRS,
                    RegSam = PInvokeHelper.RegSAM.WOW64_32Key
                });
                locationRegInfoList.Add(new LocationMonitorRegInfo()
                {
                    Hive = HKEY_CURRENT_USER,
                    Dirt = LocationPermissionCheck.strCompanionRS,
                    RegSam = PInvokeHelper.RegSAM.WOW64_32Key
                });
                locationRegInfoList.Add(new LocationMonitorRegInfo()
                {
                    Hive = HKEY_CURRENT_USER,
                    Dirt = LocationPermissionCheck.strCompanionBetaRS,
                    RegSam = PInvokeHelper.RegSAM.WOW64_32Key
                });
                locationRegInfoList.Add(new LocationMonitorRegInfo()
                {
                    Hive = HKEY_CURRENT_USER,
                    Dirt = LocationPermissionCheck.strEnterpriseRS,
                    RegSam = PInvokeHelper.RegSAM.WOW64_32Key
                });
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("FillLocationRegInfo exception: " + exc.Message);
            }
        }

        /// <summary>
        /// The flag check keeps repeated calls from adding the handler more than once.
        /// </summary>
        private void StartTimeChangeMonitor()
        {
            LogUtil.Logger.Info($"StartTimeChangeMonitor, _isSetTimeChangeEvent:{_isSetTimeChangeEvent}");
            try
            {
                if (!_isSetTimeChangeEvent)
                {
                    _isSetTimeChangeEvent = true;
                    SystemEvents.TimeChanged += new EventHandler(SystemEvents_TimeChanged);
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("StartTimeChangeMonitor exception: " + exc.Message);
            }
        }

        /// <summary>
        /// Unsubscribes only when the flag says the handler was added, and aborts a time change
        /// thread that is still recorded.
        /// </summary>
        private void EndTimeChangeMonitor()
        {
            LogUtil.Logger.Info("EndTimeChangeMonitor");
            try
            {
                if (_isSetTimeChangeEvent)
                {
                    _isSetTimeChangeEvent = false;
                    if (timeChangeThread != null)
                    {
                        timeChangeThread.Abort();
                        timeChangeThread = null;
                    }
                    SystemEvents.TimeChanged -= new EventHandler(SystemEvents_TimeChanged);
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("EndTimeChangeMonitor exception: " + exc.Message);
            }
        }

        /// <summary>
        /// Runs after a boundary. It clears intervention, recomputes the state (which re-arms the
        /// timer), and then, with the schedule on, signals _regNotify if it is set and broadcasts
        /// the state.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private void ScheduleTimerCallback(object state)
        {
            lock (UpdateLock)
            {
                UpdateUserInterventionLabel(false);
                UpdateSunsetSunRise();
                if (_isMyScheduleOn)
                {
                    if (_regNotify != null)
                    {
                        _regNotify.Set();
                    }
                    SyncECMStatus();
                }
            }
        }

        [ExcludeFromCodeCoverage]
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            if (_isYB9)
            {
                LogUtil.Logger.Info("Receive Display Change Event on YB9");
                YB9DisplayChange();
            }
        }

        /// <summary>
        /// The work goes to a new thread, so this handler does not block on UpdateLock. The thread
        /// is recorded for EndTimeChangeMonitor.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private void SystemEvents_TimeChanged(object sender, EventArgs e)
        {
            LogUtil.Logger.Info("Receive Time Change Event c#");
            try
            {
                timeChangeThread = new Thread(() =>
                {
                    TimeChangedEvent();
                });
                timeChangeThread.Start();
            }
            catch(Exception exc)
            {
                LogUtil.Logger.Error("SystemEvents_TimeChanged exception: " + exc.Message);
            }
        }

        /// <summary>
        /// Recomputes the schedule after a clock change while holding UpdateLock for the whole
        /// pass, including the pause. _timechangeSign is reset on both the normal and the exception
        /// path.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private void TimeChangedEvent()
        {
            LogUtil.Logger.Info("Receive Time Change Event");
            try
            {
                lock (UpdateLock)
                {
                    if (_timechangeSign == true)
                    {
                        LogUtil.Logger.Info("another task is running, don't do anything");
                        return;
                    }
                    _timechangeSign = true;

                    UpdateSunsetSunRise();
                    if (_isMyScheduleOn)
                    {
                        if (_regNotify != null)
                        {
                            _regNotify.Set();
                        }
                    }
                    Thread.Sleep(500);  // make sure reg value change later than set, wait 500ms.
                    _timechangeSign = false;
                }
            }
            catch (Exception exc)
            {
                _timechangeSign = false;
                LogUtil.Logger.Error("TimeChangedEvent exception: " + exc.Message);
            }
        }

        /// <summary>
        /// Builds a six-byte sequence from a fixed starting array. The first byte is adjusted by an
        /// offset computed from the base UTC offset and the daylight saving state. The seconds
        /// elapsed since a fixed reference time, scaled down, are then split into four base-128
        /// digits and added to the first four bytes.
        /// </summary>
        private byte[] CaculateCurrentValue()
        {
            // InvariantCulture makes the parse of the reference time independent of the user's
            // date settings.
            DateTime ctime = DateTime.ParseExact("2018/01/12 11:00:00", "yyyy/MM/dd hh:mm:ss", CultureInfo.InvariantCulture);
            TimeZoneInfo localZone = TimeZoneInfo.Local;
            int DLS = DateTime.Now.IsDaylightSavingTime() ? 1 : 0;
            float temperatureK = 26.85f;
            byte[] standardCTsequence = new byte[] { 0x97, 0xea, 0xe2, 0xe9, 0x01, 0x00 };
            // timeOffset is 8, minus the local base UTC offset hours, minus 1 during daylight
            // saving. Example: UTC+1 in summer gives 6, and temp becomes (int)(21600 / 26.85 −
            // 768), which is 36.
            int timeOffset = (8 - localZone.BaseUtcOffset.Hours - DLS);
            int temp = (int)(timeOffset * 3600 / temperatureK - timeOffset * 128);
            // A first-byte sum of 256 or more loses 128 and carries one into timeOffset. A sum
            // below 128 gains 128 and borrows one.
            if ((standardCTsequence[0] + temp) >= 256)
            {
                standardCTsequence[0] = (byte)(standardCTsequence[0] + temp - 128);
                timeOffset += 1;
            }
            else if ((standardCTsequence[0] + temp) < 128)
            {
                standardCTsequence[0] = (byte)(standardCTsequence[0] + temp + 128);
                timeOffset -= 1;
            }
            else
            {
                standardCTsequence[0] = (byte)(standardCTsequence[0] + temp);
            }
            standardCTsequence[1] += (byte)timeOffset;
            TimeSpan span = DateTime.Now - ctime;
            // i, j, k and p are the base-128 digits of the scaled seconds, from lowest to highest.
            int deltaSeconds = (int)(span.TotalSeconds / temperatureK);
            int i = (int)(deltaSeconds % 128);
            int j = (int)((deltaSeconds / 128) % 128);
            int k = (int)(((deltaSeconds / 128) / 128) % 128);
            int p = (int)((((deltaSeconds / 128) / 128) / 128) % 128);

            // Each digit addition that reaches 256 or more subtracts 128 and carries one into the
            // next digit, up to the fourth byte.
            if ((standardCTsequence[0] + i) >= 256)
            {
                standardCTsequence[0] = (byte)(standardCTsequence[0] + i - 128);
                j += 1;
            }
            else
            {
                standardCTsequence[0] = (byte)(standardCTsequence[0] + i);
            }
            if ((standardCTsequence[1] + j) >= 256)
            {
                standardCTsequence[1] = (byte)(standardCTsequence[1] + j - 128);
                k += 1;
            }
            else
            {
                standardCTsequence[1] = (byte)(standardCTsequence[1] + j);
            }
            if ((standardCTsequence[2] + k) >= 256)
            {
                standardCTsequence[2] = (byte)(standardCTsequence[2] + k - 128);
                p += 1;
            }
            else
            {
                standardCTsequence[2] = (byte)(standardCTsequence[2] + k);
            }
            standardCTsequence[3] = (byte)(standardCTsequence[3] + p);
            return standardCTsequence;
        }

        /// <summary>
        /// Writes a binary Data value under dirt1, only when that key exists. The value is a fixed
        /// four-byte header, the current time as an eight-byte FILETIME, eight fixed bytes, two
        /// more only when enabled, nine fixed bytes, and the six bytes from CaculateCurrentValue.
        /// That is 35 bytes in all, or 37 when enabled, and failures are logged.
        /// </summary>
        private void SetImmediateButton(bool enabled)
        {
            try
            {
                using (RegistryKey rKey1 = Registry.CurrentUser.OpenSubKey(dirt1, true))
                {
                    if (rKey1 != null)
                    {
                        var targetValue = new List<byte>();
                        byte[] counter = new byte[] { 0x02, 0x00, 0x00, 0x00 };
                        targetValue.AddRange(counter);
                        byte[] timeLabel = BitConverter.GetBytes(DateTime.Now.ToFileTime());
                        targetValue.AddRange(timeLabel);
                        byte[] otherInfo = new byte[8] { 0x00, 0x00, 0x00, 0x00, 0x43, 0x42, 0x01, 0x00 };
                        targetValue.AddRange(otherInfo);
                        if (enabled)
                        {
                            byte[] enable = new byte[2] { 0x10, 0x00 };
                            targetValue.AddRange(enable);
                        }
                        byte[] beginning = new byte[9] { 0xd0, 0x0a, 0x02, 0xc6, 0x14, 0x80, 0x80, 0x80, 0x80 };
                        targetValue.AddRange(beginning);
                        byte[] currentCT = CaculateCurrentValue();
                        targetValue.AddRange(currentCT);
                        byte[] target = targetValue.ToArray();
                        rKey1.SetValue("Data", target);
                        rKey1.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("SetImmediateButton exception: " + exc.Message);
            }
        }

        /// <summary>
        /// Queues a new value and records it. The legacy path treats any value as switching eye
        /// care off and stores it as the display value. 3.x stores it as the eye care or display
        /// value according to isECM. 4.x then overwrites CTs again, with its previous target as the
        /// second value. The worker applies whichever CTs write came last, and _nUserSetColor
        /// follows temp on every path.
        /// </summary>
        private void UpdateColorTemp(int temp, bool isECM)
        {
            try
            {
                if (!_bVersion3 && !_bUIVersionFourX)
                {
                    CTs = new int[] { temp, _nUserSetColor, _bRemove ? 1 : 0 };
                    _isEyeModeOn = false;
                    _userSetECMStatus = false;
                    _nUserSetDisplayColor = temp;
                }
                else
                {
                    if (isECM)
                    {
                        CTs = new int[] { temp, _nUserSetColor, _bRemove ? 1 : 0 };
                        _nUserSetECMColor = temp;
                    }
                    else if (!isECM)
                    {
                        CTs = new int[] { temp, _nUserSetColor, _bRemove ? 1 : 0 };
                        _nUserSetDisplayColor = temp;
                    }
                    // update 4.x
                    if (_bUIVersionFourX)
                    {
                        // Example: 4.x with a FourX value of 4500 and temp 5000 leaves CTs as
                        // {5000, 4500, flag}, and both _nUserSetColor and _nFourXUserSetColor
                        // become 5000.
                        CTs = new int[] { temp, _nFourXUserSetColor, _bRemove ? 1 : 0 };
                        _nFourXUserSetColor = temp;
                    }
                }
                _nUserSetColor = temp;
                if (_hNotify != null)
                {
                    LogUtil.Logger.Info("UpdateColorTemp::Set ColorTemperature");
                    _hNotify.Set();
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("UpdateColorTemp exception: " + exc.Message);
            }
        }

        /// <summary>
        /// Writes the whole persisted state in one pass, with regYB9UserSet written only on YB9
        /// machines. _errorCode becomes 0 only after all writes succeed. An exception is logged and
        /// leaves _errorCode as it was.
        /// </summary>
        private void UpdateReg()
        {
            try
            {
                using (RegistryKey rKey2 = Registry.CurrentUser.CreateSubKey(addinRegPath))
                {
                    if (rKey2 != null)
                    {
                        rKey2.SetValue(regEyeModeState, _isEyeModeOn ? 1 : 0);
                        rKey2.SetValue(regTempuserSet, _nUserSetECMColor);
                        rKey2.SetValue(regTempDisplay, _nUserSetDisplayColor);
                        rKey2.SetValue(regMyScheduleState, _isMyScheduleOn ? 1 : 0);
                        rKey2.SetValue(regUserSetStatus, _userSetECMStatus ? 1 : 0);
                        rKey2.SetValue(regVersion3, _bVersion3.ToString());
                        rKey2.SetValue(regEffectLabel, _effectLabel);
                        rKey2.SetValue(regFourXTempuserSet, _nFourXUserSetColor);
                        if (_isYB9)
                        {
                            rKey2.SetValue(regYB9UserSet, _isYB9UserSet ? 1 : 0);
                        }
                        rKey2.Close();
                        _errorCode = 0;
                    }
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("UpdateReg exception: " + exc.Message);
            }
        }

        /// <summary>
        /// One-time migration: copies the listed values from the plugin key only when the add-in
        /// key does not exist yet, and only the values present in the source.
        /// </summary>
        private void UpdateRegisterFromPlugin()
        {
            using (RegistryKey rKeyp = Registry.CurrentUser.OpenSubKey(dirt))
            using (RegistryKey rKeya = Registry.CurrentUser.OpenSubKey(addinRegPath))
            {
                if (rKeya == null && rKeyp != null)
                {
                    using (RegistryKey rKeya1 = Registry.CurrentUser.CreateSubKey(addinRegPath))
                    {
                        if (rKeya1 != null)
                        {
                            if (rKeyp.GetValue(regTempuserSet) != null)
                            {
                                rKeya1.SetValue(regTempuserSet, rKeyp.GetValue(regTempuserSet));
                            }
                            if (rKeyp.GetValue(regTempDisplay) != null)
                            {
                                rKeya1.SetValue(regTempDisplay, rKeyp.GetValue(regTempDisplay));
                            }
                            if (rKeyp.GetValue(regEyeModeState) != null)
                            {
                                rKeya1.SetValue(regEyeModeState, rKeyp.GetValue(regEyeModeState));
                            }
                            if (rKeyp.GetValue(regMyScheduleState) != null)
                            {
                                rKeya1.SetValue(regMyScheduleState, rKeyp.GetValue(regMyScheduleState));
                            }
                            if (rKeyp.GetValue(regUserSetStatus) != null)
                            {
                                rKeya1.SetValue(regUserSetStatus, rKeyp.GetValue(regUserSetStatus));
                            }
                            if (rKeyp.GetValue(regFirstRun) != null)
                            {
                                rKeya1.SetValue(regFirstRun, rKeyp.GetValue(regFirstRun));
                            }
                            if (rKeyp.GetValue(regVersion3) != null)
                            {
                                rKeya1.SetValue(regVersion3, rKeyp.GetValue(regVersion3));
                            }
                            if (rKeyp.GetValue(regEffectLabel) != null)
                            {
                                rKeya1.SetValue(regEffectLabel, rKeyp.GetValue(regEffectLabel));
                            }
                            rKeya1.Close();
                        }
                        rKeyp.Close();
                    }
                }
                if (rKeya != null)
                {
                    rKeya.Close();
                }
            }
        }

        /// <summary>
        /// The same one-time copy for the BG key. When the source lacks FromBG, the new BG key is
        /// still created, just empty.
        /// </summary>
        private void UpdateBGRegisterFromPlugin()
        {
            // Update Registry (from bg)
            using (RegistryKey rKeyp = Registry.CurrentUser.OpenSubKey(dirtBG))
            using (RegistryKey rKeyb = Registry.CurrentUser.OpenSubKey(addinRegBGPath))
            {
                if (rKeyb == null && rKeyp != null)
                {
                    using (RegistryKey rKeyb1 = Registry.CurrentUser.CreateSubKey(addinRegBGPath))
                    {
                        if (rKeyb1 != null)
                        {
                            if (rKeyp.GetValue(regFromBG) != null)
                            {
                                rKeyb1.SetValue(regFromBG, rKeyp.GetValue(regFromBG));
                                rKeyb1.Close();
                                rKeyp.Close();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When the add-in key lacks regECMUpgradeDone, it writes that value and raises
        /// _pluginToAddinOnceLabel for this process. It also writes the hotkey support value when
        /// that is missing.
        /// </summary>
        private void SetECMUpgradeLabel()
        {
            try
            {
                using (RegistryKey rKey = Registry.CurrentUser.CreateSubKey(addinRegPath))
                {
                    if (rKey != null)
                    {
                        if (rKey.GetValue(regECMUpgradeDone) == null)
                        {
                            rKey.SetValue(regECMUpgradeDone, 1);
                            _pluginToAddinOnceLabel = true;
                        }
                        if (rKey.GetValue(PayloadTypes.EyeCareMode.CTempContractConstants.Get.regECMSupportHotkey) == null)
                        {
                            rKey.SetValue(PayloadTypes.EyeCareMode.CTempContractConstants.Get.regECMSupportHotkey, 1);
                        }
                        rKey.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("UpdateRegValue exception: " + exc.Message);
            }
        }

        /// <summary>
        /// Reads regUIVersionFourX; a missing key or value gives false.
        /// </summary>
        private bool CheckUIVersionFourXRegIsSet()
        {
            bool b = false;
            using (RegistryKey rKey = Registry.CurrentUser.OpenSubKey(addinRegPath, true))
            {
                if (rKey != null)
                {
                    b = ((int)rKey.GetValue(regUIVersionFourX, 0) == 1);
                    rKey.Close();
                }
            }
            return b;
        }

        private void UpdateUIVersionFourXReg(int val)
        {
            UpdateRegValue(regUIVersionFourX, val);
        }

        /// <summary>
        /// Reads CurrentBuildNumber from HKLM, and a missing value gives false. Example: build
        /// 22621 passes and 19045 does not.
        /// </summary>
        private bool IsWindows11OrGreater()
        {
            bool isWin11 = false;
            using (RegistryKey rKey = Registry.LocalMachine.OpenSubKey(windowsCurrentVersionRegistryKey))
            {
                if (rKey != null)
                {
                    var regResult = rKey.GetValue(windowsMajorVersionNumberRegistryValue);
                    if (regResult != null && Convert.ToInt32(regResult) >= WIN11Number)
                    {
                        isWin11 = true;
                    }
                    rKey.Close();
                }
            }
            return isWin11;
        }

        /// <summary>
        /// After a display settings change on YB9, writes a pair whose two values both equal the
        /// active target. It sends the pair directly on the calling thread instead of through the
        /// worker, and each CTs read goes through the getter under _ctLock.
        /// </summary>
        private void YB9DisplayChange()
        {
            LogUtil.Logger.Info($"YB9DisplayChange Entry");
            if (_isEyeModeOn)
            {
                LogUtil.Logger.Info($"YB9DisplayChange : ECM On, _nUserSetECMColor : {_nUserSetECMColor}, _nUserSetColor : {_nUserSetColor}");
                CTs = new int[] { _nUserSetECMColor, _nUserSetECMColor, 1 };
            }
            else
            {
                LogUtil.Logger.Info($"YB9DisplayChange : ECM Off, _nUserSetECMColor : {_nUserSetECMColor}, _nUserSetColor : {_nUserSetColor}");
                CTs = new int[] { _nUserSetColor, _nUserSetColor, 1 };
            }
            if (_isIntelIGCLSupport || _isIntelCUISupport)
            {
                _intelInterfaceClient.SetColorTemperature(CTs[0], CTs[1]);
            }
            else if (_isAMDSupport)
            {
                _adlInterfaceClient.SetColorTemperature(CTs[0], CTs[1]);
            }
        }

        /// <summary>
        /// Writes one DWORD under addinRegPath, creating the key if needed. Failures are logged and
        /// not rethrown.
        /// </summary>
        private void UpdateRegValue(string regKey, int regValue)
        {
            try
            {
                using (RegistryKey rKey2 = Registry.CurrentUser.CreateSubKey(addinRegPath))
                {
                    if (rKey2 != null)
                    {
                        rKey2.SetValue(regKey, regValue);
                        rKey2.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("UpdateRegValue exception: " + exc.Message);
            }
        }

        /// <summary>
        /// Keeps memory and the registry in step, so that GetRegSettings restores the flag on the
        /// next start.
        /// </summary>
        private void UpdateUserInterventionLabel(bool value)
        {
            _isUserIntervention = value;
            UpdateRegValue(regIsUserIntervention, value ? 1 : 0);
        }

        /// <summary>
        /// SetEyeMode calls this on every call, before the change is attempted, to log a toggle
        /// metric with On or Off.
        /// </summary>
        private void ECMMetricsData(bool ECMStatus)
        {
            LogUtil.Logger.Info($"Send ECM Metrics, status is : {ECMStatus}");
            string status = ECMStatus ? "On" : "Off";
            var data = new { ItemName = "ECMStatus", ItemType = "event", ItemAction = "ECMToggle", ItemValue = status, ItemDuration = "0", ItemParam = "null", ItemResult = "0" };
            EventLogger.Instance.Log("TaskAction", data);
        }

        /// <summary>
        /// On YB9 only, sends the start-up value as both arguments directly to the supported
        /// client.
        /// </summary>
        private void InitUpdateYB9CT(int setCT)
        {
            if (_isYB9)
            {
                LogUtil.Logger.Info("InitUpdateYB9CT Entry");
                if (_isIntelIGCLSupport || _isIntelCUISupport)
                {
                    _intelInterfaceClient.SetColorTemperature(setCT, setCT);
                }
                else if (_isAMDSupport)
                {
                    _adlInterfaceClient.SetColorTemperature(setCT, setCT);
                }
            }
        }

        /// <summary>
        /// Opens or creates the add-in key, and returns true when regIsWhitelistReset is 1.
        /// </summary>
        private bool GetWhitelistResetDoneLabel()
        {
            bool reset = false;
            using (RegistryKey rKey = Registry.CurrentUser.CreateSubKey(addinRegPath))
            {
                if (rKey != null)
                {
                    rKey.GetValue(regFirstRun, _bFirstRun.ToString());
                    reset = ((int)rKey.GetValue(regIsWhitelistReset, 0) == 1);
                    rKey.Close();
                }
            }
            return reset;
        }

        /// <summary>
        /// True for a FourX target from 3400 up to but not including 6500. For example, 4500 gives
        /// true and 6500 gives false.
        /// </summary>
        private bool IsGamingHasSetECM()
        {
            bool res = false;
            if (_nFourXUserSetColor >= DEFAULTMINIMUN && _nFourXUserSetColor < DEFAULTOOBE)
            {
                res = true;
            }
            LogUtil.Logger.Info($"IsGamingHasSetECM : res is : {res}");
            return res;
        }

        /// <summary>
        /// True when the supported client's reading is within 3400 to 6500 inclusive. With no
        /// supported client the reading stays 0, so the result is false.
        /// </summary>
        private bool ECMGetInterfaceAvailable()
        {
            bool res = false;
            double ctvalue = 0;
            if (_isIntelIGCLSupport || _isIntelCUISupport)
            {
                ctvalue = _intelInterfaceClient.GetColorTemperature();
            }
            else if (_isAMDSupport)
            {
                ctvalue = _adlInterfaceClient.GetColorTemperature();
            }
            if (ctvalue >= DEFAULTMINIMUN && ctvalue <= DEFAULTOOBE)
            {
                res = true;
            }
            LogUtil.Logger.Info($"ECMGetInterfaceAvailable : res is : {res}");
            return res;
        }

        /// <summary>
        /// When the reading is usable, it creates a new terminate event and worker, drops the
        /// session event registration, and runs the uninstall Reset to restore the display.
        /// </summary>
        private void ResetForGamingBlackList()
        {
            LogUtil.Logger.Info("In Gaming HYP List");
            if (ECMGetInterfaceAvailable())
            {
                _hTerminate = new EventWaitHandle(false, EventResetMode.ManualReset);
                new Thread(() =>
                {
                    WaitSettingsChanged();
                }).Start();
                RegisterUndelayedSessionChangeEvent(false);
                Reset(true);
            }
        }

        /// <summary>
        /// Marks the whitelist reset as done, so Init skips it on later starts.
        /// </summary>
        private void WhitelistResetDone()
        {
            UpdateRegValue(regIsWhitelistReset, 1);
        }
    }
}
