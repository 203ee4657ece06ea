using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using SmartInteractAddin.ContractHandlers.SmartGesture;
using SmartInteractAddin.PayloadTypes.PrivacyProtection;
using SmartInteractAddin.PayloadTypes.Toast;
using SmartInteractAddin.Toast;
using System;

namespace SmartInteractAddin.ContractHandlers.PrivacyProtection
{
    public class PrivacyProtectionAgent
    {
        /// <summary>
        /// Bit flags for the fusion active value: POP_WND and BLUR_WND are separate bits and ALL is
        /// both combined, 0x01 | 0x02 = 0x03.
        /// </summary>
        private enum FUSION_ACTIVE_PRIVACY_ALERT_STATUS
        {
            NO_ACT = 0x0,
            POP_WND = 0x01,
            BLUR_WND = 0x02,
            ALL = 0x03
        }

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the agent at most once, even under concurrent
        /// first access. Because the constructor runs Initialize, the first GetInstance call pays
        /// for native initialization and registry loading.
        /// </summary>
        private static Lazy<PrivacyProtectionAgent> _instance = new Lazy<PrivacyProtectionAgent>(() => { return new PrivacyProtectionAgent(); });
        /// <summary>
        /// Guards _initStatus and access to the Lazy value. UninitFusion takes it too, so the
        /// native uninitialize call and the flag change appear together to IsInit.
        /// </summary>
        private static object _initLock = new object();
        private static bool _initStatus = false;
        /// <summary>
        /// Set true only after both the shutter and the alert callbacks registered successfully. It
        /// stops a second registration and gates ActivateCVShutterCallback, which does nothing
        /// while it is false.
        /// </summary>
        private bool _privacyProtectionCallbackLabel = false;
        /// <summary>
        /// One-shot flag: a setter that already wrote its own registry value arms it, and the next
        /// UpdateRegSettings call skips the full write and clears it.
        /// </summary>
        private bool _skipRegUpdate = false;
        private bool _registUndelayedSessionChangeEvent = false;
        /// <summary>
        /// These status fields are static, so every path in the class, including the static
        /// GetPrivacyProtectionKeepAliveStatus, reads the same values. The initializers are the
        /// defaults written to a newly created registry key and restored by ResetPrivacyProtection;
        /// failed native calls can overwrite a value with FEATURE_STATE.OUT_OF_ABILITY.
        /// </summary>
        private static int _privacyProtectionAbility = (int)PRIVACY_PROTECTION_FEATURE.NOT_SUPPORT;
        private static int _privacyProtectionStatus = (int)PRIVACY_PROTECTION_STATE.OFF;
        private static int _antiPeepingStatus = (int)ANTI_PEEPING_STATE.ON;
        private static int _privacyAlertStatus = (int)PRIVACY_ALERT_STATE.ON;
        private static int _privacyAlertSnooze = (int)PRIVACY_ALERT_SNOOZE_STATE.CLOSE;
        private static int _screenBlurStatus = (int)SCREEN_BLUR_STATE.OFF;
        private static int _privateLoginStatus = (int)PRIVATE_LOGIN_STATE.OFF;
        /// <summary>
        /// Set to 1 by JudgeIsCVDSP when the registry reports DSP_INSERT. When it is 1,
        /// GetPrivacyProtectionResponse adds the shutter status to the settings it reports.
        /// </summary>
        private static int _isCVDSP = 0;
        private static int _cvShutterStatus = (int)CV_SHUTTER_STATUS.DISABLE;
        /// <summary>
        /// The callback delegates are kept in fields rather than locals, so the objects handed to
        /// the register calls stay referenced for the agent's lifetime.
        /// </summary>
        private SmartGestureWrapper.privacyAlertTriggerDelegate _privacyAlertTriggerDelegate = null;
        private SmartGestureWrapper.cvShutterTriggerDelegate _cvShutterTriggerDelegate = null;

        /// <summary>
        /// Private, so instances come only from the Lazy in GetInstance; Initialize therefore runs
        /// once for the singleton, and UninitFusion does not bring it back.
        /// </summary>
        private PrivacyProtectionAgent()
        {
            Initialize();
        }

        /// <summary>
        /// Check whether Privacy protection function is running.
        /// </summary>
        public static bool IsInit()
        {
            // True only after InitializeFusionService succeeded with a SUPPORT ability, and until
            // UninitFusion runs. A blocked device or a failed init leaves it false.
            lock (_initLock)
            {
                return _initStatus;
            }
        }

        /// <summary>
        /// Initialize the privacy protection function.
        /// </summary>
        public static PrivacyProtectionAgent GetInstance()
        {
            // On the first call the value is created while this lock is held, so Initialize runs
            // inside it. InitializeFusionService then takes the same lock again on the same
            // thread, which the reentrant C# lock allows.
            lock (_initLock)
            {
                return _instance.Value;
            }
        }

        /// <summary>
        /// Returns settings to their defaults. Native features are switched off first, while the
        /// fields still hold the current choices, because ResetAllPrivacyProtectionStatus decides
        /// what to turn off from them; only then are the fields overwritten.
        /// </summary>
        public void ResetPrivacyProtection()
        {
            if (_privacyProtectionAbility == (int)PRIVACY_PROTECTION_FEATURE.SUPPORT)
            {
                ResetAllPrivacyProtectionStatus();
                _privacyProtectionStatus = (int)PRIVACY_PROTECTION_STATE.OFF;
                _antiPeepingStatus = (int)ANTI_PEEPING_STATE.ON;
                _privacyAlertStatus = (int)PRIVACY_ALERT_STATE.ON;
                _privacyAlertSnooze = (int)PRIVACY_ALERT_SNOOZE_STATE.CLOSE;
                _screenBlurStatus = (int)SCREEN_BLUR_STATE.OFF;
                _privateLoginStatus = (int)PRIVATE_LOGIN_STATE.OFF;
                // The native callbacks stay registered, so the shutter notify is switched to match
                // the default state. Only Initialize calls RegistPrivacyProtectionCallback.
                ActivateCVShutterCallback();
                // Cleared before UpdateRegSettings, so a pending one-shot skip cannot swallow the
                // write of the defaults.
                _skipRegUpdate = false;
                _registUndelayedSessionChangeEvent = false;
                UpdateRegSettings();
                // Registers session lock and unlock events only if the aggregated keep-alive
                // status now reports true; this path never unregisters them.
                KeepAliveAndUndelayedSessionChange();
            }
            // Runs outside the ability check, so the camera cover toast is reset even on
            // unsupported devices.
            CameraCoverToast.Instance()?.Reset();
        }

        /// <summary>
        /// Re-applies the stored choices to the native service, for example after a reset switched
        /// them off. Nothing happens unless the device is supported and the master switch is ON.
        /// </summary>
        public void RecoverPrivacyProtection()
        {
            if (_privacyProtectionAbility == (int)PRIVACY_PROTECTION_FEATURE.SUPPORT && _privacyProtectionStatus == (int)PRIVACY_PROTECTION_STATE.ON)
            {
                RecoverAllPrivacyProtectionStatus();
            }
        }

        /// <summary>
        /// True only when the master switch is ON and either anti-peeping or private login is ON,
        /// the same test CVShutterCallbackFlag uses. Example: master ON, anti-peeping OFF and
        /// private login ON gives true.
        /// </summary>
        public static bool GetPrivacyProtectionKeepAliveStatus()
        {
            if (_privacyProtectionStatus == (int)PRIVACY_PROTECTION_STATE.OFF)
            {
                return false;
            }
            if (_antiPeepingStatus == (int)ANTI_PEEPING_STATE.ON)
            {
                return true;
            }
            if (_privateLoginStatus == (int)PRIVATE_LOGIN_STATE.ON)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Order matters here. The ability must come from the service before the support check, and
        /// callbacks are registered before InitRegSettings so that its ActivateCVShutterCallback
        /// call sees the registration flag set. JudgeIsCVDSP runs last, so _isCVDSP is still 0
        /// while the settings are loaded.
        /// </summary>
        private void Initialize()
        {
            if (!PrivacyProtectionHelper.IsBlockPrivacyProtectionShow())
            {
                LogUtil.Logger.Info("Privacy Protection Black List Not Match");
                InitializeFusionService();
                if (_privacyProtectionAbility == (int)PRIVACY_PROTECTION_FEATURE.SUPPORT)
                {
                    RegistPrivacyProtectionCallback();
                    InitRegSettings();
                    KeepAliveAndUndelayedSessionChange();
                    JudgeIsCVDSP();
                }
            }
            else
            {
                LogUtil.Logger.Info("Privacy Protection Black List Match");
                // Forcing NOT_SUPPORT makes SetFeatureStatus, ResetPrivacyProtection and
                // RecoverPrivacyProtection skip their native work. GetFeatureCapabilityAndStatus
                // asks the service again and can replace this value.
                _privacyProtectionAbility = (int)PRIVACY_PROTECTION_FEATURE.NOT_SUPPORT;
            }
        }

        /// <summary>
        /// Re-reads the ability only and, unlike InitializeFusionService, leaves _initStatus
        /// untouched; a nonzero result is only logged.
        /// </summary>
        private void GetPrivacyProtectionAbilityFromService()
        {
            int ret = SmartGestureWrapper.GetPrivacyProtectionAbility(ref _privacyProtectionAbility);
            if (ret == 0)
            {
                LogUtil.Logger.Info("Privacy Protection InitializeFusionService Successful!");
            }
            else
            {
                LogUtil.Logger.Info("Privacy Protection InitializeFusionService Failed!");
            }
        }

        private void InitializeFusionService()
        {
            // A zero return is success, and _initStatus then becomes true only if the reported
            // ability is SUPPORT. On failure _initStatus keeps its previous value.
            int ret = SmartGestureWrapper.InitializeAndGetPrivacyProtectionAbility(ref _privacyProtectionAbility);
            if (ret == 0)
            {
                lock (_initLock)
                {
                    _initStatus = (_privacyProtectionAbility == (int)PRIVACY_PROTECTION_FEATURE.SUPPORT);
                }
                LogUtil.Logger.Info("Privacy Protection InitializeFusionService Successful!");
            }
            else
            {
                LogUtil.Logger.Info("Privacy Protection InitializeFusionService Failed!");
            }
        }

        /// <summary>
        /// Writes the whole in-memory state, including _isCVDSP, to the registry unless a setter
        /// just armed the skip flag. Example: SetFeatureStatus(PrivacyProtection, 1) makes
        /// PrivacyProtectionAction write only "PrivacyProtection" and arm the flag. The
        /// UpdateRegSettings that follows in SetFeatureStatus then skips and clears it, and the
        /// next call writes everything.
        /// </summary>
        private void UpdateRegSettings()
        {
            if (!_skipRegUpdate)
            {
                LogUtil.Logger.Info("UpdateRegSettings no skip");
                RegHelper.UpdateRegValue("PrivacyProtectionAbility", _privacyProtectionAbility);
                RegHelper.UpdateRegValue("PrivacyProtection", _privacyProtectionStatus);
                RegHelper.UpdateRegValue("AntiPeeping", _antiPeepingStatus);
                RegHelper.UpdateRegValue("PrivacyAlert", _privacyAlertStatus);
                RegHelper.UpdateRegValue("PrivacyAlertSnooze", _privacyAlertSnooze);
                RegHelper.UpdateRegValue("ScreenBlur", _screenBlurStatus);
                RegHelper.UpdateRegValue("PrivateLogin", _privateLoginStatus);
                RegHelper.UpdateRegValue("IsCVDSP", _isCVDSP);
            }
            else
            {
                LogUtil.Logger.Info("UpdateRegSettings skip");
                _skipRegUpdate = false;
            }
        }

        /// <summary>
        /// The shutter callback is registered first, and if that fails the method returns before
        /// the alert callback is tried. The flag stays false whenever either registration fails.
        /// </summary>
        private void RegistPrivacyProtectionCallback()
        {
            if (!_privacyProtectionCallbackLabel)
            {
                _cvShutterTriggerDelegate = new SmartGestureWrapper.cvShutterTriggerDelegate(CVShutterNotifyMessage);
                int ret = SmartGestureWrapper.CVShutterNotifyRegister(_cvShutterTriggerDelegate);
                if (ret == 0)
                {
                    LogUtil.Logger.Info("CVShutterNotifyRegist CVShutterNotifyRegister Successful!");
                }
                else
                {
                    LogUtil.Logger.Info("CVShutterNotifyRegist CVShutterNotifyRegister Failed!");
                    return;
                }

                _privacyAlertTriggerDelegate = new SmartGestureWrapper.privacyAlertTriggerDelegate(PrivacyAlertNotifyMessage);
                ret = SmartGestureWrapper.PrivacyAlertNotifyRegister(_privacyAlertTriggerDelegate);
                if (ret == 0)
                {
                    LogUtil.Logger.Info("PrivacyAlertNotifyRegist PrivacyAlertNotifyRegister Successful!");
                    _privacyProtectionCallbackLabel = true;
                }
                else
                {
                    LogUtil.Logger.Info("PrivacyAlertNotifyRegist PrivacyAlertNotifyRegister Failed!");
                }
            }
        }

        /// <summary>
        /// Loads saved settings from the current-user key when it exists, overwriting the static
        /// defaults, and stores the current ability there. Each value is read with the same default
        /// its field starts with and is unboxed straight to int, so it is expected to be stored as
        /// a DWORD.
        /// </summary>
        private void InitRegSettings()
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Evritra\\VantageService\\AddinData\\SmartInteractAddin\\PrivacyProtection", true))
            {
                if (key != null)
                {
                    key.SetValue("PrivacyProtectionAbility", _privacyProtectionAbility);
                    _privacyProtectionStatus = (int)key.GetValue("PrivacyProtection", (int)PRIVACY_PROTECTION_STATE.OFF);
                    _antiPeepingStatus = (int)key.GetValue("AntiPeeping", (int)ANTI_PEEPING_STATE.ON);
                    _privacyAlertStatus = (int)key.GetValue("PrivacyAlert", (int)PRIVACY_ALERT_STATE.ON);
                    _privacyAlertSnooze = (int)key.GetValue("PrivacyAlertSnooze", (int)PRIVACY_ALERT_SNOOZE_STATE.CLOSE);
                    _screenBlurStatus = (int)key.GetValue("ScreenBlur", (int)SCREEN_BLUR_STATE.OFF);
                    _privateLoginStatus = (int)key.GetValue("PrivateLogin", (int)PRIVATE_LOGIN_STATE.OFF);
                    key.Close();
                }
                else
                {
                    // When the key is missing it is created and seeded: with SUPPORT, every field
                    // is written from its initializer; with NOT_SUPPORT, only the ability is
                    // written.
                    using (Microsoft.Win32.RegistryKey tmpkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Evritra\\VantageService\\AddinData\\SmartInteractAddin\\PrivacyProtection"))
                    {
                        if (tmpkey != null)
                        {
                            if (_privacyProtectionAbility == (int)PRIVACY_PROTECTION_FEATURE.SUPPORT)
                            {
                                tmpkey.SetValue("PrivacyProtectionAbility", _privacyProtectionAbility);
                                tmpkey.SetValue("PrivacyProtection", _privacyProtectionStatus);
                                tmpkey.SetValue("AntiPeeping", _antiPeepingStatus);
                                tmpkey.SetValue("PrivacyAlert", _privacyAlertStatus);
                                tmpkey.SetValue("PrivacyAlertSnooze", _privacyAlertSnooze);
                                tmpkey.SetValue("ScreenBlur", _screenBlurStatus);
                                tmpkey.SetValue("PrivateLogin", _privateLoginStatus);
                            }
                            else if (_privacyProtectionAbility == (int)PRIVACY_PROTECTION_FEATURE.NOT_SUPPORT)
                            {
                                tmpkey.SetValue("PrivacyProtectionAbility", _privacyProtectionAbility);
                            }
                            tmpkey.Close();
                        }
                    }
                }
            }

            // After loading, a master switch of ON re-applies anti-peeping and private login
            // natively and turns shutter notifications on to match.
            if (_privacyProtectionStatus == (int)PRIVACY_PROTECTION_STATE.ON)
            {
                RecoverAllPrivacyProtectionStatus();
                ActivateCVShutterCallback();
            }
        }


        /// <summary>
        /// Requests keep-alive and registers for session lock and unlock only when the aggregated
        /// alive status is true. Unlike PrivacyProtectionKeepAliveAndUndelayedSessionChange, it
        /// never unregisters.
        /// </summary>
        private void KeepAliveAndUndelayedSessionChange()
        {
            LogUtil.Logger.Info("Init KeepAliveAndUndelayedSessionChange Entry!");
            CommonRequest.RequestKeepAlive();
            if (CommonRequest.GetAllAliveStatus())
            {
                LogUtil.Logger.Info("Init PrivacyProtectionKeepAliveAndUndelayedSessionChange is True");
                RegistUndelayedSessionChangeEvent(true);
            }
        }

        /// <summary>
        /// Only the DSP_INSERT registry type marks the device as CVDSP and reads the current
        /// shutter state. Any other type leaves _isCVDSP and _cvShutterStatus as they were.
        /// </summary>
        private void JudgeIsCVDSP()
        {
            CVDSP_TYPE cvdspReg = RegHelper.ReadCVDSPTypeRegVal();
            if (cvdspReg == CVDSP_TYPE.DSP_INSERT)
            {
                _isCVDSP = 1;
                _cvShutterStatus = SmartGestureWrapper.GetCVShutterStatus();
            }
        }

        /// <summary>
        /// Passes the value to the native fusion active setter. A nonzero return overwrites
        /// _antiPeepingStatus with OUT_OF_ABILITY, which AntiPeepingAction then writes to the
        /// registry.
        /// </summary>
        private void UpdateAntiPeepingFusionActiveStatus(int value)
        {
            int ret = SmartGestureWrapper.SetAntiPeepingFusionActive(value);
            if (ret == 0)
            {
                LogUtil.Logger.Info(string.Format("UpdateAntiPeepingFusionActiveStatus SetPrivacyAlert: Set Privacy Alert Fusion to {0} Sucessful!", value));
            }
            else
            {
                _antiPeepingStatus = (int)FEATURE_STATE.OUT_OF_ABILITY;
                LogUtil.Logger.Info(string.Format("UpdateAntiPeepingFusionActiveStatus SetPrivacyAlert: Set Privacy Alert Fusion to {0} Failed!", value));
            }
        }

        /// <summary>
        /// Calls the native setter only for a real transition, OFF to ON or ON to OFF, and updates
        /// the field only on success. Any other requested value, or a current value matching
        /// neither ON nor OFF, leaves everything unchanged. Example: current OFF, value ON and a
        /// native return of 0 gives ON; if the native call fails, the field stays OFF.
        /// </summary>
        private void SetPrivateLoginStatus(int value)
        {
            if (value == (int)PRIVATE_LOGIN_STATE.OFF)
            {
                if (_privateLoginStatus == (int)PRIVATE_LOGIN_STATE.ON)
                {
                    int ret = SmartGestureWrapper.SetPrivateLoginStatus(value);
                    if (ret == 0)
                    {
                        LogUtil.Logger.Info("UpdatePrivateLoginFusionActiveStatus SetPrivateLogin: Stop Privacy Alert Fusion successful!");
                        _privateLoginStatus = (int)PRIVATE_LOGIN_STATE.OFF;
                    }
                    else
                    {
                        LogUtil.Logger.Info("UpdatePrivateLoginFusionActiveStatus SetPrivateLogin: Stop Privacy Alert Fusion failed!");
                    }
                }
            }
            else if (value == (int)PRIVATE_LOGIN_STATE.ON)
            {
                if (_privateLoginStatus == (int)PRIVATE_LOGIN_STATE.OFF)
                {
                    int ret = SmartGestureWrapper.SetPrivateLoginStatus(value);
                    if (ret == 0)
                    {
                        LogUtil.Logger.Info("UpdatePrivateLoginFusionActiveStatus SetPrivateLogin: Start Privacy Alert Fusion successful!");
                        _privateLoginStatus = (int)PRIVATE_LOGIN_STATE.ON;
                    }
                    else
                    {
                        LogUtil.Logger.Info("UpdatePrivateLoginFusionActiveStatus SetPrivateLogin: Start Privacy Alert Fusion failed!");
                    }
                }
            }
        }

        /// <summary>
        /// Turns the master switch on or off. The sub-feature fields are left as they are, so a
        /// later ON re-applies the same choices through RecoverAllPrivacyProtectionStatus.
        /// </summary>
        private void PrivacyProtectionAction(int value)
        {
            // Arms the one-shot skip because only the master value is written below; the
            // UpdateRegSettings at the end of SetFeatureStatus consumes it.
            _skipRegUpdate = true;
            if (value == (int)PRIVACY_PROTECTION_STATE.OFF)
            {
                ResetAllPrivacyProtectionStatus();
            }
            else if (value == (int)PRIVACY_PROTECTION_STATE.ON)
            {
                RecoverAllPrivacyProtectionStatus();
            }
            // Stored even when it is neither ON nor OFF, in which case no native call was made.
            _privacyProtectionStatus = value;
            RegHelper.UpdateRegValue("PrivacyProtection", _privacyProtectionStatus);
        }

        /// <summary>
        /// The field is set before the reset or recover step, so an OUT_OF_ABILITY written by a
        /// failure in those steps is the value left and written to the registry. The skip flag is
        /// armed for the same reason as in PrivacyProtectionAction.
        /// </summary>
        private void AntiPeepingAction(int value)
        {
            _skipRegUpdate = true;
            _antiPeepingStatus = value;
            if (value == (int)ANTI_PEEPING_STATE.OFF)
            {
                ResetAntiPeepingStatus();
            }
            else if (value == (int)ANTI_PEEPING_STATE.ON)
            {
                RecoverAntiPeepingStatus();
            }
            // Runs after the reset or recover step, so the requested value is the last one sent to
            // the fusion active setter.
            UpdateAntiPeepingFusionActiveStatus(value);
            RegHelper.UpdateRegValue("AntiPeeping", _antiPeepingStatus);
        }

        /// <summary>
        /// Switches the native features off without changing the stored choices on success, so
        /// RecoverAllPrivacyProtectionStatus can restore them; only a failed call changes a field,
        /// to OUT_OF_ABILITY. Private login is turned off natively only when its field says ON.
        /// </summary>
        private void ResetAllPrivacyProtectionStatus()
        {
            LogUtil.Logger.Info("ResetAllPrivacyProtectionStatus Entry!");

            ResetAntiPeepingStatus();

            if (_privateLoginStatus == (int)PRIVATE_LOGIN_STATE.ON)
            {
                int ret = SmartGestureWrapper.SetPrivateLoginStatus(0);
                if (ret == 0)
                {
                    LogUtil.Logger.Info("ResetAllPrivacyProtectionStatus SetPrivateLoginStatus to 0 Successful!");
                }
                else
                {
                    _privateLoginStatus = (int)FEATURE_STATE.OUT_OF_ABILITY;
                    LogUtil.Logger.Info("ResetAllPrivacyProtectionStatus SetPrivateLoginStatus to 0 Failed!");
                }
            }
        }

        /// <summary>
        /// Counterpart of ResetAllPrivacyProtectionStatus: it re-sends anti-peeping when its field
        /// is ON and private login when its field is ON. A feature whose native call fails is
        /// marked OUT_OF_ABILITY.
        /// </summary>
        private void RecoverAllPrivacyProtectionStatus()
        {
            LogUtil.Logger.Info("RecoverAllPrivacyProtectionStatus Entry!");

            if (_antiPeepingStatus == (int)ANTI_PEEPING_STATE.ON)
            {
                LogUtil.Logger.Info("RecoverAllPrivacyProtectionStatus RecoverAntiPeepingStatus");
                RecoverAntiPeepingStatus();
            }

            if (_privateLoginStatus == (int)PRIVATE_LOGIN_STATE.ON)
            {
                int ret = SmartGestureWrapper.SetPrivateLoginStatus(1);
                if (ret == 0)
                {
                    LogUtil.Logger.Info("RecoverAllPrivacyProtectionStatus SetPrivateLoginStatus to 1 Successful!");
                }
                else
                {
                    _privateLoginStatus = (int)FEATURE_STATE.OUT_OF_ABILITY;
                    LogUtil.Logger.Info("RecoverAllPrivacyProtectionStatus SetPrivateLoginStatus to 1 Failed!");
                }
            }
        }

        /// <summary>
        /// Does nothing unless the alert or blur is ON. It sets the alert label to NO_ACT and only
        /// then clears fusion active; if the label call fails, both alert and blur are marked
        /// OUT_OF_ABILITY and fusion active is not touched.
        /// </summary>
        private void ResetAntiPeepingStatus()
        {
            LogUtil.Logger.Info("ResetAntiPeepingStatus Entry!");

            if (_privacyAlertStatus == (int)PRIVACY_ALERT_STATE.ON || _screenBlurStatus == (int)SCREEN_BLUR_STATE.ON)
            {
                int value = Convert.ToInt32(PrivacyProtectionContractConstants.PRIVACY_ALERT_LABEL.NO_ACT);
                int ret = SmartGestureWrapper.SetPrivacyAlertStatus(value);
                if (ret == 0)
                {
                    LogUtil.Logger.Info("ResetAntiPeepingStatus SetPrivacyAlertStatus to NO_ACT Successful!");
                    ret = SmartGestureWrapper.SetAntiPeepingFusionActive((int)FUSION_ACTIVE_PRIVACY_ALERT_STATUS.NO_ACT);
                    if (ret == 0)
                    {
                        LogUtil.Logger.Info("ResetAntiPeepingStatus SetAntiPeepingFusionActive to 0 Successful!");
                    }
                    else
                    {
                        _antiPeepingStatus = (int)FEATURE_STATE.OUT_OF_ABILITY;
                        LogUtil.Logger.Info("ResetAntiPeepingStatus SetAntiPeepingFusionActive to 0 Failed!");
                    }
                }
                else
                {
                    _privacyAlertStatus = (int)FEATURE_STATE.OUT_OF_ABILITY;
                    _screenBlurStatus = (int)FEATURE_STATE.OUT_OF_ABILITY;
                    LogUtil.Logger.Info("ResetAllPrivacyProtectionStatus SetPrivacyAlertStatus to NO_ACT Failed!");
                }
            }
        }

        /// <summary>
        /// Picks the alert label from the two stored choices: alert and blur ON gives ALL, alert
        /// only gives POP_WND, blur only gives BLUR_WND, and neither sends nothing. Each successful
        /// label call is followed by setting fusion active to 1.
        /// </summary>
        private void RecoverAntiPeepingStatus()
        {
            LogUtil.Logger.Info("RecoverAntiPeepingStatus Entry!");

            if (_privacyAlertStatus == (int)PRIVACY_ALERT_STATE.ON && _screenBlurStatus == (int)SCREEN_BLUR_STATE.ON)
            {
                int value = Convert.ToInt32(PrivacyProtectionContractConstants.PRIVACY_ALERT_LABEL.ALL);
                int ret = SmartGestureWrapper.SetPrivacyAlertStatus(value);
                if (ret == 0)
                {
                    LogUtil.Logger.Info("RecoverAntiPeepingStatus SetPrivacyAlertStatus ALL Successful!");
                    ret = SmartGestureWrapper.SetAntiPeepingFusionActive(1);
                    if (ret == 0)
                    {
                        LogUtil.Logger.Info("RecoverAntiPeepingStatus SetAntiPeepingFusionActive to 1 Successful!");
                    }
                    else
                    {
                        _antiPeepingStatus = (int)FEATURE_STATE.OUT_OF_ABILITY;
                        LogUtil.Logger.Info("RecoverAntiPeepingStatus SetAntiPeepingFusionActive to 1 Failed!");
                    }
                }
                else
                {
                    // A failed ALL label marks both features, while the single-feature branches
                    // below mark only the feature they tried.
                    _privacyAlertStatus = (int)FEATURE_STATE.OUT_OF_ABILITY;
                    _screenBlurStatus = (int)FEATURE_STATE.OUT_OF_ABILITY;
                    LogUtil.Logger.Info("RecoverAntiPeepingStatus SetPrivacyAlertStatus ALL Failed!");
                }
            }
            else if (_privacyAlertStatus == (int)PRIVACY_ALERT_STATE.ON && _screenBlurStatus == (int)SCREEN_BLUR_STATE.OFF)
            {
                int value = Convert.ToInt32(PrivacyProtectionContractConstants.PRIVACY_ALERT_LABEL.POP_WND);
                int ret = SmartGestureWrapper.SetPrivacyAlertStatus(value);
                if (ret == 0)
                {
                    LogUtil.Logger.Info("RecoverAntiPeepingStatus SetPrivacyAlertStatus PrivacyAlert Successful!");
                    ret = SmartGestureWrapper.SetAntiPeepingFusionActive(1);
                    if (ret == 0)
                    {
                        LogUtil.Logger.Info("RecoverAntiPeepingStatus SetAntiPeepingFusionActive to 1 Successful!");
                    }
                    else
                    {
                        _antiPeepingStatus = (int)FEATURE_STATE.OUT_OF_ABILITY;
                        LogUtil.Logger.Info("RecoverAntiPeepingStatus SetAntiPeepingFusionActive to 1 Failed!");
                    }
                }
                else
                {
                    _privacyAlertStatus = (int)FEATURE_STATE.OUT_OF_ABILITY;
                    LogUtil.Logger.Info("RecoverAntiPeepingStatus SetPrivacyAlertStatus PrivacyAlert Failed!");
                }
            }
            else if (_privacyAlertStatus == (int)PRIVACY_ALERT_STATE.OFF && _screenBlurStatus == (int)SCREEN_BLUR_STATE.ON)
            {
                int value = Convert.ToInt32(PrivacyProtectionContractConstants.PRIVACY_ALERT_LABEL.BLUR_WND);
                int ret = SmartGestureWrapper.SetPrivacyAlertStatus(value);
                if (ret == 0)
                {
                    LogUtil.Logger.Info("RecoverAntiPeepingStatus SetPrivacyAlertStatus ScreenBlur Successful!");
                    ret = SmartGestureWrapper.SetAntiPeepingFusionActive(1);
                    if (ret == 0)
                    {
                        LogUtil.Logger.Info("RecoverAntiPeepingStatus SetAntiPeepingFusionActive to 1 Successful!");
                    }
                    else
                    {
                        _antiPeepingStatus = (int)FEATURE_STATE.OUT_OF_ABILITY;
                        LogUtil.Logger.Info("RecoverAntiPeepingStatus SetAntiPeepingFusionActive to 1 Failed!");
                    }
                }
                else
                {
                    _screenBlurStatus = (int)FEATURE_STATE.OUT_OF_ABILITY;
                    LogUtil.Logger.Info("RecoverAntiPeepingStatus SetPrivacyAlertStatus ScreenBlur Failed!");
                }
            }
            else
            {
                LogUtil.Logger.Info("RecoverAntiPeepingStatus No Need To Recover!");
            }

            // The snooze and fusion active are re-sent only while alert or blur is ON after the
            // branch above. A failed snooze call marks the snooze OUT_OF_ABILITY.
            if (_privacyAlertStatus == (int)PRIVACY_ALERT_STATE.ON || _screenBlurStatus == (int)SCREEN_BLUR_STATE.ON)
            {
                int ret = SmartGestureWrapper.SetPrivacyAlertSnooze(_privacyAlertSnooze);
                if (ret == 0)
                {
                    LogUtil.Logger.Info("RecoverAllPrivacyProtectionStatus SetPrivacyAlertSnooze Successful!");
                }
                else
                {
                    _privacyAlertSnooze = (int)FEATURE_STATE.OUT_OF_ABILITY;
                    LogUtil.Logger.Info("RecoverAllPrivacyProtectionStatus SetPrivacyAlertSnooze Failed!");
                }
                UpdateAntiPeepingFusionActiveStatus(1);
            }
        }

        /// <summary>
        /// Sends a fixed metric event under "TaskAction" each time the native alert callback fires.
        /// Every field is a constant string, so events differ only by when they are logged.
        /// </summary>
        private void PrivacyProtectionMetricsData()
        {
            LogUtil.Logger.Info("Send Privacy Alert Metrics Data!");
            var sensorDataMetricPayload = new
            {
                eventName = "PrivacyAlert",
                eventType = "event",
                moduleName = "SensorData",
                isTrigger = "True",
                triggerCount = "0",
                eventParamName = "null",
                eventParamValue = "0"
            };
            EventLogger.Instance.Log("TaskAction", sensorDataMetricPayload);
        }

        /// <summary>
        /// Routes a toast action back to the toast that raised it. The event arguments are JSON for
        /// a NotificationAction, and a null result ends the call. IDs are compared
        /// case-insensitively with invariant culture: the camera cover ID goes to CameraCoverToast,
        /// the two alert IDs go to PrivacyAlertToast, and any other ID is dropped.
        /// </summary>
        public void ReceiveNotifyMessageCallback(Event e)
        {
            LogUtil.Logger.Info($"CCToast: receive message for callback. event = {e}");

            var notification = Serialization<NotificationAction>.FromJson(e?.EventArgs);
            if (notification == null)
            {
                return;
            }

            var notificationId = notification.NotificationID;
            var notificationArgs = notification.NotificationArguments;

            if (string.Equals(notificationId, Constants.CameraCoverMessageId, StringComparison.InvariantCultureIgnoreCase))
            {
                CameraCoverToast.Instance()?.ReceiveToastCallback(notificationId, notificationArgs);
                return;
            }
            if (string.Equals(notificationId, Constants.PrivacyAlertMessageId, StringComparison.InvariantCultureIgnoreCase) ||
                 string.Equals(notificationId, Constants.ByPrivacyAlertMessageId, StringComparison.InvariantCultureIgnoreCase))
            {
                PrivacyAlertToast.Instance()?.ReceiveToastCallback(notificationId, notificationArgs);
                return;
            }
        }

        /// <summary>
        /// Invoked through the alert delegate registered in RegistPrivacyProtectionCallback. The
        /// metric is sent before the toast, and no toast appears if the toast instance is null.
        /// </summary>
        private void PrivacyAlertNotifyMessage()
        {
            LogUtil.Logger.Info("PrivacyAlertNotifyMessage Trigger!");
            PrivacyProtectionMetricsData();
            PrivacyAlertToast.Instance()?.PopupToast();
        }

        /// <summary>
        /// Invoked through the shutter delegate. The new status is cached before
        /// SyncCVShutterStatus, so the published snapshot already carries it; a toast appears only
        /// for the DISABLE status.
        /// </summary>
        private void CVShutterNotifyMessage(int status)
        {
            LogUtil.Logger.Info(string.Format("CVShutterNotifyMessage Trigger! Status is: {0}", status));
            _cvShutterStatus = status;
            SyncCVShutterStatus();
            if (status == (int)CV_SHUTTER_STATUS.DISABLE)
            {
                CameraCoverToast.Instance()?.PopupToast();
            }
        }

        /// <summary>
        /// Switches native shutter notifications on when CVShutterCallbackFlag holds and off
        /// otherwise, but only once the callbacks are registered. A failed call is only logged and
        /// changes no field.
        /// </summary>
        private void ActivateCVShutterCallback()
        {
            if (_privacyProtectionCallbackLabel)
            {
                bool activateCVShutterCallback = CVShutterCallbackFlag();
                if (activateCVShutterCallback)
                {
                    int ret = SmartGestureWrapper.ActivateCVShutterNotify();
                    if (ret == 0)
                    {
                        LogUtil.Logger.Info("ActivateCVShutterNotify Successful!");
                    }
                    else
                    {
                        LogUtil.Logger.Info("ActivateCVShutterNotify Failed!");
                    }
                }
                else
                {
                    int ret = SmartGestureWrapper.DeactivateCVShutterNotify();
                    if (ret == 0)
                    {
                        LogUtil.Logger.Info("DeactivateCVShutterNotify Successful!");
                    }
                    else
                    {
                        LogUtil.Logger.Info("DeactivateCVShutterNotify Failed!");
                    }
                }
            }
        }

        /// <summary>
        /// The same trigger set, session unlock and session lock, is built for registering and for
        /// unregistering.
        /// </summary>
        private void RegistUndelayedSessionChangeEvent(bool register)
        {
            LogUtil.Logger.Info(string.Format("PrivacyProtectionAgent RegisterUndelayedSessionChangeEvent, register is : {0}", register));
            UndelayedSessionChangeSubArgs subArgs = new UndelayedSessionChangeSubArgs()
            {
                Triggers = new SessionChangeTrigger[] { SessionChangeTrigger.SessionUnlock, SessionChangeTrigger.SessionLock }
            };
            if (register)
            {
                EventHelper.RegisterEvent(subArgs);
            }
            else
            {
                EventHelper.UnRegisterEvent(subArgs);
            }
        }

        /// <summary>
        /// Runs after each setting change. Unlike KeepAliveAndUndelayedSessionChange, it also
        /// unregisters the session events when the aggregated alive status is false.
        /// </summary>
        private void PrivacyProtectionKeepAliveAndUndelayedSessionChange()
        {
            LogUtil.Logger.Info("PrivacyProtectionKeepAliveAndUndelayedSessionChange");
            CommonRequest.RequestKeepAlive();
            if (CommonRequest.GetAllAliveStatus())
            {
                LogUtil.Logger.Info("PrivacyProtectionKeepAliveAndUndelayedSessionChange is True");
                RegistUndelayedSessionChangeEvent(true);
            }
            else
            {
                LogUtil.Logger.Info("PrivacyProtectionKeepAliveAndUndelayedSessionChange is False");
                RegistUndelayedSessionChangeEvent(false);
            }
        }

        /// <summary>
        /// Same condition as GetPrivacyProtectionKeepAliveStatus: master ON, and anti-peeping or
        /// private login ON. Example: master OFF with both sub-features ON still returns false.
        /// </summary>
        private bool CVShutterCallbackFlag()
        {
            bool flag = false;
            if (_privacyProtectionStatus == (int)PRIVACY_PROTECTION_STATE.ON)
            {
                if (_antiPeepingStatus == (int)ANTI_PEEPING_STATE.ON)
                {
                    flag = true;
                }
                if (_privateLoginStatus == (int)PRIVATE_LOGIN_STATE.ON)
                {
                    flag = true;
                }
            }
            return flag;
        }

        /// <summary>
        /// Publishes the full settings snapshot as JSON in a custom event, not only the shutter
        /// state.
        /// </summary>
        private void SyncCVShutterStatus()
        {
            LogUtil.Logger.Info("----------Sync CV Shutter Status to UI-------");
            Event eventInfo = new Event()
            {
                Name = "SystemManagement.PrivacyProtection.CVShutterUpdateEvent",
                EventArgs = new CVShutterUpdateEventArgs()
                {
                    updateData = GetPrivacyProtectionResponse()
                }.ToJson()
            };
            LogUtil.Logger.Info("SyncCVShutterStatus EventArgs: " + eventInfo.EventArgs);
            EventHelper.FireCustomEvent(eventInfo);
        }

        /// <summary>
        /// Builds the settings list the UI reads. With SUPPORT it holds eight entries, or nine when
        /// _isCVDSP is 1 because the shutter status is added. With NOT_SUPPORT it holds only the
        /// support entry, and any other ability value gives an empty list.
        /// </summary>
        private PrivacyProtectionResponse GetPrivacyProtectionResponse()
        {
            PrivacyProtectionResponse privacyProtectionResponse = new PrivacyProtectionResponse();
            if (_privacyProtectionAbility == (int)PRIVACY_PROTECTION_FEATURE.SUPPORT)
            {
                privacyProtectionResponse.SettingList.Add(new Setting() { Key = "PrivacyProtectionSupported", Value = _privacyProtectionAbility });
                privacyProtectionResponse.SettingList.Add(new Setting() { Key = "AntiPeepingStatus", Value = _antiPeepingStatus });
                privacyProtectionResponse.SettingList.Add(new Setting() { Key = "PrivacyProtectionStatus", Value = _privacyProtectionStatus });
                privacyProtectionResponse.SettingList.Add(new Setting() { Key = "PrivacyAlertStatus", Value = _privacyAlertStatus });
                privacyProtectionResponse.SettingList.Add(new Setting() { Key = "ScreenBlurStatus", Value = _screenBlurStatus });
                privacyProtectionResponse.SettingList.Add(new Setting() { Key = "PrivacyAlertSnooze", Value = _privacyAlertSnooze });
                privacyProtectionResponse.SettingList.Add(new Setting() { Key = "PrivateLoginStatus", Value = _privateLoginStatus });
                privacyProtectionResponse.SettingList.Add(new Setting() { Key = "IsCVDSP", Value = _isCVDSP });
                if (_isCVDSP == 1)
                {
                    privacyProtectionResponse.SettingList.Add(new Setting() { Key = "CVShutterStatus", Value = _cvShutterStatus });
                }
            }
            else if (_privacyProtectionAbility == (int)PRIVACY_PROTECTION_FEATURE.NOT_SUPPORT)
            {
                privacyProtectionResponse.SettingList.Add(new Setting() { Key = "PrivacyProtectionSupported", Value = _privacyProtectionAbility });
            }
            return privacyProtectionResponse;
        }

        /// <summary>
        /// Refreshes state before reporting it. The ability is asked of the service again, the six
        /// statuses are reloaded from the registry into the static fields and copied to the caller,
        /// and then UpdateRegSettings writes them back. isCVDSP comes from memory, not the
        /// registry.
        /// </summary>
        public void GetFeatureCapabilityAndStatus(
            ref int privacyProtectionAbility,
            ref int privacyProtectionStatus,
            ref int antiPeepingStatus,
            ref int privacyAlertStatus,
            ref int privacyAlertSnooze,
            ref int screenBlurStatus,
            ref int privateLoginStatus,
            ref int isCVDSP)
        {
            GetPrivacyProtectionAbilityFromService();
            privacyProtectionAbility = _privacyProtectionAbility;

            RegHelper.GetFeatureCapabilityAndStatusFromReg(
                ref _privacyProtectionStatus, ref _antiPeepingStatus, ref _privacyAlertStatus,
                ref _privacyAlertSnooze, ref _screenBlurStatus, ref _privateLoginStatus);
            privacyProtectionStatus = _privacyProtectionStatus;
            antiPeepingStatus = _antiPeepingStatus;
            privacyAlertStatus = _privacyAlertStatus;
            privacyAlertSnooze = _privacyAlertSnooze;
            screenBlurStatus = _screenBlurStatus;
            privateLoginStatus = _privateLoginStatus;
            isCVDSP = _isCVDSP;
            // If a setter armed the one-shot skip, this write is skipped and the flag is cleared
            // instead.
            UpdateRegSettings();
        }

        /// <summary>
        /// Asks the service on every call rather than returning the cached value, and refreshes the
        /// cache on the way.
        /// </summary>
        public int GetCVShutterStatus()
        {
            _cvShutterStatus = SmartGestureWrapper.GetCVShutterStatus();
            return _cvShutterStatus;
        }

        /// <summary>
        /// Applies one command when the device is supported; otherwise the call does nothing. After
        /// the switch, the registry, the shutter notification state and the session event
        /// registration are updated in that order, even when the chosen branch changed nothing.
        /// </summary>
        public void SetFeatureStatus(PrivacyProtectionContractConstants.PRIVACY_PROTECTION_COMMAND command, int value)
        {
            if (_privacyProtectionAbility == (int)PRIVACY_PROTECTION_FEATURE.SUPPORT)
            {
                switch (command)
                {
                    case PrivacyProtectionContractConstants.PRIVACY_PROTECTION_COMMAND.PrivacyProtection:
                        {
                            LogUtil.Logger.Info("SetFeatureStatus --> PRIVACY_PROTECTION_COMMAND.PrivacyProtection!");
                            PrivacyProtectionAction(value);
                        }
                        break;
                    case PrivacyProtectionContractConstants.PRIVACY_PROTECTION_COMMAND.AntiPeeping:
                        {
                            LogUtil.Logger.Info("SetFeatureStatus --> PRIVACY_PROTECTION_COMMAND.AntiPeeping!");
                            AntiPeepingAction(value);
                        }
                        break;
                    case PrivacyProtectionContractConstants.PRIVACY_PROTECTION_COMMAND.PrivacyAlert:
                        {
                            LogUtil.Logger.Info("SetFeatureStatus --> PRIVACY_PROTECTION_COMMAND.PrivacyAlert!");
                            // Alert and blur are handled as alternatives here, and only while
                            // anti-peeping is ON. Turning the alert off selects BLUR_WND and marks
                            // blur ON; turning it on selects POP_WND and marks blur OFF. Example:
                            // alert ON, blur OFF, value OFF and native success gives alert OFF and
                            // blur ON.
                            if (_antiPeepingStatus == (int)ANTI_PEEPING_STATE.ON)
                            {
                                if (value == (int)PRIVACY_ALERT_STATE.OFF)
                                {
                                    int tmpValue = Convert.ToInt32(PrivacyProtectionContractConstants.PRIVACY_ALERT_LABEL.BLUR_WND);
                                    int ret = SmartGestureWrapper.SetPrivacyAlertStatus(tmpValue);
                                    if (ret == 0)
                                    {
                                        LogUtil.Logger.Info("SetPrivacyAlertStatus PrivacyAlert Successful!");
                                        _screenBlurStatus = (int)SCREEN_BLUR_STATE.ON;
                                    }
                                }
                                else if (value == (int)PRIVACY_ALERT_STATE.ON)
                                {
                                    int tmpValue = Convert.ToInt32(PrivacyProtectionContractConstants.PRIVACY_ALERT_LABEL.POP_WND);
                                    int ret = SmartGestureWrapper.SetPrivacyAlertStatus(tmpValue);
                                    if (ret == 0)
                                    {
                                        LogUtil.Logger.Info("SetPrivacyAlertStatus PrivacyAlert Successful!");
                                        _screenBlurStatus = (int)SCREEN_BLUR_STATE.OFF;
                                    }
                                }
                                // The requested alert value is stored even when the native call
                                // failed or the value was neither ON nor OFF; only the blur field
                                // depends on success.
                                _privacyAlertStatus = value;
                            }
                        }
                        break;
                    case PrivacyProtectionContractConstants.PRIVACY_PROTECTION_COMMAND.ScreenBlur:
                        {
                            LogUtil.Logger.Info("SetFeatureStatus --> PRIVACY_PROTECTION_COMMAND.ScreenBlur!");
                            // Mirror of the alert case, again only while anti-peeping is ON: blur
                            // OFF selects POP_WND and turns the alert ON, and blur ON selects
                            // BLUR_WND and turns the alert OFF.
                            if (_antiPeepingStatus == (int)ANTI_PEEPING_STATE.ON)
                            {
                                if (value == (int)SCREEN_BLUR_STATE.OFF)
                                {
                                    int tmpValue = Convert.ToInt32(PrivacyProtectionContractConstants.PRIVACY_ALERT_LABEL.POP_WND);
                                    int ret = SmartGestureWrapper.SetPrivacyAlertStatus(tmpValue);
                                    if (ret == 0)
                                    {
                                        LogUtil.Logger.Info("SetPrivacyAlertStatus PrivacyAlert Successful!");
                                        _privacyAlertStatus = (int)PRIVACY_ALERT_STATE.ON;
                                    }
                                }
                                else if (value == (int)SCREEN_BLUR_STATE.ON)
                                {
                                    int tmpValue = Convert.ToInt32(PrivacyProtectionContractConstants.PRIVACY_ALERT_LABEL.BLUR_WND);
                                    int ret = SmartGestureWrapper.SetPrivacyAlertStatus(tmpValue);
                                    if (ret == 0)
                                    {
                                        LogUtil.Logger.Info("SetPrivacyAlertStatus PrivacyAlert Successful!");
                                        _privacyAlertStatus = (int)PRIVACY_ALERT_STATE.OFF;
                                    }
                                }
                                _screenBlurStatus = value;
                            }
                        }
                        break;
                    case PrivacyProtectionContractConstants.PRIVACY_PROTECTION_COMMAND.PrivacyAlertSnooze:
                        {
                            LogUtil.Logger.Info("SetFeatureStatus --> PRIVACY_PROTECTION_COMMAND.PrivacyAlertSnooze!");
                            if (_antiPeepingStatus == (int)ANTI_PEEPING_STATE.ON)
                            {
                                // The snooze is sent only while anti-peeping is ON and alert or
                                // blur is ON, and it is stored only on native success; otherwise
                                // the old value stays.
                                if (_privacyAlertStatus == (int)PRIVACY_ALERT_STATE.ON || _screenBlurStatus == (int)SCREEN_BLUR_STATE.ON)
                                {
                                    int ret = SmartGestureWrapper.SetPrivacyAlertSnooze(value);
                                    if (ret == 0)
                                    {
                                        LogUtil.Logger.Info("SetPrivacyAlertSnooze Successful!");
                                        _privacyAlertSnooze = value;
                                    }
                                }
                            }
                        }
                        break;
                    case PrivacyProtectionContractConstants.PRIVACY_PROTECTION_COMMAND.PrivateLogin:
                        {
                            LogUtil.Logger.Info("SetFeatureStatus --> PRIVACY_PROTECTION_COMMAND.PrivateLogin!");
                            SetPrivateLoginStatus(value);
                        }
                        break;
                    default:
                        break;
                }
                // Every command except PrivacyProtection and AntiPeeping leaves the skip flag
                // unarmed, so this call writes every value. After those two commands, it is
                // skipped once.
                UpdateRegSettings();
                ActivateCVShutterCallback();
                PrivacyProtectionKeepAliveAndUndelayedSessionChange();
            }
        }

        /// <summary>
        /// Shuts the native fusion down and clears _initStatus under the lock, so IsInit reports
        /// false afterwards. The status fields, the callback registration flag and the singleton
        /// itself remain, and GetInstance returns the same object without running Initialize again.
        /// </summary>
        public void UninitFusion()
        {
            lock (_initLock)
            {
                SmartGestureWrapper.UninitPrivacyProtectionFusion();
                _initStatus = false;
                LogUtil.Logger.Info("Privacy Protection Uninit");
            }
        }
    }
}
