/*
 * The add-in's entry point for the host. Requests go to RequestDispatcher, after a local check
 * that can pop test toasts. Host notifications then drive the feature agents: package install and
 * uninstall, process exit, custom events, session logon and unlock, and shutdown. The shared
 * singletons SmartGestureAgent, PrivacyProtectionAgent, ZeroTouchAgent and NightLight are reached
 * through their instance accessors, and each handler ignores a null argument.
 */
using System;
using System.ComponentModel.Composition;
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using SmartInteractAddin.ContractHandlers.EyeCareMode.Utils;
using SmartInteractAddin.ContractHandlers.SmartGesture;
using SmartInteractAddin.ContractHandlers.PrivacyProtection;
using SmartInteractAddin.ContractHandlers.ZeroTouch;
using SmartInteractAddin.Toast;

namespace SmartInteractAddin.Entry
{
    /// <summary>
    /// The MEF export lets the host's composition find this class as an IAddin implementation.
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        public override string Name => "SmartInteractAddin";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            // Runs before dispatch for every request. req?.Command keeps a null request from
            // throwing here, so the dispatcher can answer it with its own error response.
            LocalTestToast(req?.Command);
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        /// <summary>
        /// Handle Appx deployment event for disable Smart Gesture when Vantage uninstalled.
        /// </summary>
        /// <param name="eventArgs">APPX deployment event args</param>
        public override void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
            if (eventArgs == null)
            {
                return;
            }

            switch (eventArgs.Trigger)
            {
                case AppxDeploymentTrigger.Install:
                    LogUtil.Logger.Info("OnAppxDeploymentEvent: install");
                    // Only installing the package whose family name matches
                    // SmartGestureHelper.VantageFamilyName restores gesture and privacy
                    // protection; any other install is only logged.
                    if (eventArgs.AppxPfn == SmartGestureHelper.VantageFamilyName)
                    {
                        SmartGestureAgent.GetInstance().Recover();
                        PrivacyProtectionAgent.GetInstance().RecoverPrivacyProtection();
                    }

                    break;
                case AppxDeploymentTrigger.Uninstall:
                    LogUtil.Logger.Info("OnAppxDeploymentEvent: uninstall");
                    // Fetched before the package checks because both uninstall branches may reset
                    // night light.
                    var nightLight = NightLight.Instance;
                    if (eventArgs.AppxPfn == SmartGestureHelper.VantageFamilyName)
                    {
                        SmartGestureAgent.GetInstance().Reset();
                        var isVantageBetaInstalled = InstallationChecker.IsPackageInstalled(InstallationChecker.VantageBetaFamilyName);

                        
                        // Night light is reset only when the enterprise settings package is also
                        // absent; if that package is still installed, the night-light state is
                        // left in place.
                        if (!InstallationChecker.IsPackageInstalled(InstallationChecker.SettingsForEnterpriseFamiliyName))
                        {
                            //use undelayedsessionchange
                            nightLight.RegisterUndelayedSessionChangeEvent(false);
                            nightLight.Reset(true);
                        }
                        PrivacyProtectionAgent.GetInstance().ResetPrivacyProtection();


                        ZeroTouchAgent.GetInstance().Reset();
                    }
                    else if (eventArgs.AppxPfn == InstallationChecker.SettingsForEnterpriseFamiliyName)
                    {
                        // This is the reverse case: the enterprise settings package is removed.
                        // Night light is reset only if the package named by
                        // InstallationChecker.VantageFamilyName is not installed.
                        var isVantageStoreInstalled = InstallationChecker.IsPackageInstalled(InstallationChecker.VantageFamilyName);
                        var isVantageBetaInstalled = InstallationChecker.IsPackageInstalled(InstallationChecker.VantageBetaFamilyName);
                        if (!isVantageStoreInstalled)
                        {
                            //use undelayedsessionchange
                            nightLight.RegisterUndelayedSessionChangeEvent(false);
                            nightLight.Reset(true);
                        }
                    }
                    break;
            }
        }

        public override void OnProcMonEvent(ProcessMonitorEventArgs eventArgs)
        {
            if (eventArgs == null)
            {
                return;
            }

            switch (eventArgs.Trigger)
            {
                case ProcMonitorTrigger.Exit:
                    LogUtil.Logger.Info("OnProcMonEvent: exit");
                    // An exit of the process with this exact package family name clears only the
                    // ZeroTouch keep-alive flag; exits of other processes are only logged.
                    if (eventArgs.AppxPfn == "E046963F.EvritraCompanion_k1h2ywk1493x8")
                    {
                        ZeroTouchAgent.SetZeroTouchKeepAliveStatus(false);
                    }

                    break;
            }
        }

        /// <summary>
        /// call back for OnCustomEvents from main process
        /// </summary>
        /// <param name="e"></param>
        public override void OnCustomEvents(Event e)
        {
            if (e == null)
            {
                return;
            }

            // The whole event is logged as JSON before any name matching, so unrecognised events
            // still leave a trace.
            LogUtil.Logger.Info(e.ToIntentedJson());
            // Event names are compared exactly. This one resets gesture, privacy protection and
            // ZeroTouch together, the same three resets the main package's uninstall performs.
            if (e.Name == "UnloadBaiyingEvent")
            {
                SmartGestureAgent.GetInstance().Reset();
                PrivacyProtectionAgent.GetInstance().ResetPrivacyProtection();
                ZeroTouchAgent.GetInstance().Reset();
            }
            else if (e.Name == "SmartInteractAddin_MessagingNotification")
            {
                // The null-conditional skips the callback if the accessor returns null.
                PrivacyProtectionAgent.GetInstance()?.ReceiveNotifyMessageCallback(e);
            }
        }

        /// <summary>
        /// callback for sessionChange
        /// </summary>
        /// <param name="eventArgs"></param>
        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            if (eventArgs == null)
            {
                return;
            }

            switch (eventArgs.Trigger)
            {
                // On logon the three instances are only fetched and not used further in this
                // method.
                case SessionChangeTrigger.SessionLogon:
                    LogUtil.Logger.Info("sessionChange trigger: " + eventArgs.ToIntentedJson());
                    var smartGestureAgent = SmartGestureAgent.GetInstance();
                    var nightLight = NightLight.Instance;
                    var privacyProtectionAgent = PrivacyProtectionAgent.GetInstance();
                    break;
                case SessionChangeTrigger.SessionUnlock:
                    LogUtil.Logger.Info("sessionUnlock trigger: " + eventArgs.ToIntentedJson());
                    var nlt = NightLight.Instance;
                    // An unlock recomputes the sunset and sunrise times used by night light.
                    nlt.UpdateSunsetSunRise();
                    break;
                default:
                    break;
            }
        }

        public override void OnUnDelayedSessionChangeEvent(SessionChangeEventArgs eventArgs)
        {
            if (eventArgs == null)
            {
                return;
            }
            // Only logon is handled here; every other trigger is ignored.
            if (eventArgs.Trigger == SessionChangeTrigger.SessionLogon)
            {
                LogUtil.Logger.Info("UnDelayedSessionChangeEvent trigger: " + eventArgs.ToIntentedJson());
                var nightLight = NightLight.Instance;
                var privacyProtectionAgent = PrivacyProtectionAgent.GetInstance();
            }

        }

        public override void OnExiting()
        {
            // Decides which teardown call to make. With gesture and privacy protection both
            // initialised, only PrivacyProtection UninitFusion runs. With only gesture,
            // SmartGesture Uninit runs. With only privacy protection, UninitFusion runs. With
            // neither, nothing runs. ZeroTouch is checked separately afterwards.
            if (SmartGestureAgent.IsInit() || PrivacyProtectionAgent.IsInit())
            {
                LogUtil.Logger.Info("OnExiting: UninitFusion");

                if (SmartGestureAgent.IsInit() && PrivacyProtectionAgent.IsInit())
                {
                    LogUtil.Logger.Info("OnExiting: UninitFusion Scenario1");
                    PrivacyProtectionAgent.GetInstance().UninitFusion();
                }
                else if (SmartGestureAgent.IsInit())
                {
                    LogUtil.Logger.Info("OnExiting: UninitFusion Scenario2");
                    SmartGestureAgent.GetInstance().Uninit();
                }
                else
                {
                    LogUtil.Logger.Info("OnExiting: UninitFusion Scenario3");
                    PrivacyProtectionAgent.GetInstance().UninitFusion();
                }
            }

            if (ZeroTouchAgent.IsInit())
            {
                ZeroTouchAgent.GetInstance().Uninit();
            }

            LogUtil.Logger.Info("OnExiting");
        }

        /// <summary>
        /// Pops a toast for the command names "CameraCover" and "PrivacyAlert", whatever the
        /// contract. A null or any other command is only logged. The request still goes to the
        /// dispatcher in every case.
        /// </summary>
        private void LocalTestToast(string strCommand)
        {
            LogUtil.Logger.Info("Request command: " + strCommand);
            if (strCommand == "CameraCover")
            {
                CameraCoverToast.Instance()?.PopupToast();
            }
            else if (strCommand == "PrivacyAlert")
            {
                PrivacyAlertToast.Instance()?.PopupToast();
            }
        }
    }
}
