/*
 * Entry point the host loads as an IAddin: requests are forwarded to RequestDispatcher, and three
 * host events are handled directly. An app deployment event can switch the elliptic HPD setting
 * on, a registry change can queue a toast message, and a named custom event disables that toast.
 */
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.Messaging;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace ThinkSmartSenseAddin.Entry
{
    /// <summary>
    /// The MEF Export attribute is what lets the host's composition find this class as an IAddin.
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        private const string ITS_UP_TOAST_MESSAGE_ID = "7eeb56d2-b1e0-48ab-9eca-0cc4235319e4";

        public override string Name => "ThinkSmartSenseAddin";

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
            // Handle Plugin level app-arrive/disarrive event
            try
            {
                if (eventArgs == null)
                    return;

                GetHPDSettings getHPDSetting = new GetHPDSettings();
                // Events are ignored unless the elliptic capability reads true; Convert.ToBoolean
                // gives false for null, and other non-boolean text throws into the empty catch, so
                // the setting is left alone in both cases.
                if (Convert.ToBoolean(getHPDSetting.getEllipticCapability().Value) == false)
                {
                    return;
                }

                // Only the arrival trigger turns the setting on; every other trigger leaves it
                // unchanged.
                if (eventArgs.Trigger == AppxDeploymentTrigger.AppArrived)
                {
                    SetHPDSetting setHPDSetting = new SetHPDSetting();
                    setHPDSetting.SetElipticHPDSetting("true");
                }
            }
            catch
            {
            }
        }

        public override void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
            // Handles Registry changes
            try
            {
                if (eventArgs == null)
                    return;
                GetITSSettings settings = new GetITSSettings();
                // Any registry change reaching this method queues the message once the capability
                // check passes; the method does not look at which key changed.
                if (!settings.getCapablityUltraPerformanceToast())
                    return;

                MessagingHelper.QueueMessage(ITS_UP_TOAST_MESSAGE_ID, (Dictionary<string, string>)null, "E046963F.EvritraCompanion_k1h2ywk1493x8");
            }
            catch
            {
            }
        }
                
        public override void OnCustomEvents(Event e)
        {
            if (e.Name == "ThinkSmartSensePlugin_MessagingNotification")
            {
                SetITSSetting Settings = new SetITSSetting();
                Settings.disableUltraPerformanceToast();
            }
        }
    }
}
