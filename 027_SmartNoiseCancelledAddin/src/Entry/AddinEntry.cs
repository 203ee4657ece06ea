/*
 * Acts as the add-in's entry point, which the host loads through MEF as an IAddin. Contract
 * requests go straight to RequestDispatcher, and most host events go straight to EventDispatcher.
 * Two cases do extra work here. App deployment runs the dispatcher first, then resets the
 * noise-cancel agent on uninstall or seeds the earphone registry on install. Session logon runs a
 * tap-to-pair recovery sequence that can block the calling thread before it forwards the event.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading;
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using SmartNoiseCancelledAddin.ContractHandlers;
using SmartNoiseCancelledAddin.Entry.Dispatcher;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartNoiseCancelledAddin.Entry;

/// <summary>
/// The Export attribute is what lets MEF composition find this class as an IAddin; without it the
/// host would never create the add-in.
/// </summary>
[Export(typeof(IAddin))]
public class AddinEntry : AddinBase
{
    public override string Name => "SmartNoiseCancelledAddin";

    public override Response HandleRequest(Request req, Action<Response> progressCallback)
    {
        return RequestDispatcher.HandleRequest(req, progressCallback);
    }

    public override void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
    {
        // The dispatcher runs first; on uninstall it resets the earphone plugin (EarphoneTwsAgent.Uninstall).
        EventDispatcher.OnAppxDeploymentEvent(eventArgs);
        // This reset runs after EventDispatcher has already uninstalled the earphone agent, so
        // both agents are cleared on uninstall, earphone side first.
        if (eventArgs.Trigger == AppxDeploymentTrigger.Uninstall)
        {
            SmartNoiseCancelledAgent.GetInstance().Reset();
        }

        // Install only seeds the registry here; nothing is sent to the dispatcher for Install,
        // because it acts on Uninstall alone.
        if (eventArgs.Trigger == AppxDeploymentTrigger.Install)
            EarphoneTwsAgent.Instance.InitSmartShareRegistry();
    }

    public override void OnCustomEvents(Evritra.VantageService.Utilities.EventHub.EventArgs.Event e)
    {
        EventDispatcher.OnCustomEvents(e);
    }

    public override void OnRegistryChange(RegistryChangeEventArgs eventArgs)
    {
        EventDispatcher.OnRegistryChange(eventArgs);
    }

    public override void OnPowerEvent(PowerEventArgs eventArgs)
    {
        EventDispatcher.OnPowerEvent(eventArgs);
    }

    public override void OnSessionChange(SessionChangeEventArgs eventArgs)
    {
        LogUtil.Logger.Info(string.Format("OnSessionChange: eventArgs.Trigger is:{0},SessionChangeTrigger.SessionLogon is:{1}",
            (object)eventArgs.Trigger, (object)SessionChangeTrigger.SessionLogon));
        // The logon path stores a session marker and refreshes the registry first, so these two
        // steps still happen when a later check returns early.
        if (eventArgs.Trigger == SessionChangeTrigger.SessionLogon)
        {
            var data = 5; //SessionChangeTrigger.SessionLogon
            EarphoneTwsAgent.Instance.SaveSessionValueToReg(data);
            LogUtil.Logger.Info("SessionLogon do taptopair recovery.");

            EarphoneTwsAgent.Instance.InitSmartShareRegistry();

            // This return and the one below skip the exit log and the final
            // EventDispatcher.OnSessionChange call.
            if (EarphoneTwsAgent.Instance.IsWithinOOBE60Minutes())
            {
                LogUtil.Logger.Info("In OOBE 60 minutes,return!");
                return;
            }

            if (EarphoneTwsAgent.Instance.GetTapToPairAbility() == false)
            {
                LogUtil.Logger.Info("GetTapToPairAbility return false,return!");
                return;
            }

            // The value is treated as milliseconds, and Thread.Sleep blocks the host thread that
            // delivered the event for that long; for example, r = 3000 holds the call for three
            // seconds before forwarding. Zero or a negative value skips the wait.
            var r = EarphoneTwsAgent.Instance.GetRemindTime();
            if (r > 0)
            {
                LogUtil.Logger.Info(string.Format("OnSessionChange befor sleep({0} ms)...", r));
                Thread.Sleep(r);
                LogUtil.Logger.Info(string.Format("OnSessionChange after sleep({0} ms)...", r));
            }
            else
            {
                LogUtil.Logger.Info("iResult <= 0");
            }
        }
        else if (eventArgs.Trigger == SessionChangeTrigger.SessionUnlock)
        {
            LogUtil.Logger.Info("SessionUnlock,nothing to do!");
        }

        LogUtil.Logger.Info("Exit OnSessionChange");

        // This is reached only after any sleep above, and the logon path reaches it only when
        // neither early return fired.
        EventDispatcher.OnSessionChange(eventArgs);
    }

    /// <summary>
    /// Nothing is released on exit; the agents' singletons keep whatever state they hold.
    /// </summary>
    public override void OnExiting()
    {
    }
}
