/*
 * Turns host events into calls on the two agent singletons. Custom events are matched by their
 * exact name string. Deployment, registry and power events are matched by trigger, key path or
 * value name. Events that match nothing are logged at most and otherwise ignored. AddinEntry calls
 * these methods and does its own extra work around them.
 */
using System;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using SmartNoiseCancelledAddin.ContractHandlers;
using Event = Evritra.VantageService.Utilities.EventHub.EventArgs.Event;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartNoiseCancelledAddin.Entry.Dispatcher;

public static class EventDispatcher
{
    /// <summary>
    /// Names are compared with ordinal, case-sensitive string equality, so an event named
    /// "taptopair" matches nothing and is only logged.
    /// </summary>
    public static void OnCustomEvents(Event @event)
    {
        LogUtil.Logger.Info("Receive CustomEvent, Name: " + @event.Name + ", EventArgs: " + @event.EventArgs);

        if (@event.Name == "BleAdvertisementEvent")
        {
            EarphoneTwsAgent.Instance.BleAdvertisementEventHandle(@event);
        }
        else if (@event.Name == "BtDeviceConnectedEvent")
        {
            EarphoneTwsAgent.Instance.BtDeviceConnectedEventHandle(@event);
        }
        else if (@event.Name == "BtDeviceDisConnectedEvent")
        {
            EarphoneTwsAgent.Instance.BtDeviceDisconnectedEventHandle(@event);
        }
        else if (@event.Name == "CharacteristicValueChangeEvent")
        {
            EarphoneTwsAgent.Instance.CharacteristicValueChangeEventHandle(@event);
        }
        else if (@event.Name == "SmartNoiseCancelledAddin_MessagingNotification")
        {
            // Messaging notifications go to both agents in this order, and an exception from the
            // earphone handler stops the noise-cancel handler from running.
            EarphoneTwsAgent.Instance.MessagingNotificationEventHandle(@event);
            SmartNoiseCancelledAgent.GetInstance().MessagingNotificationEventHandle(@event);
        }
        else if (@event.Name == "AudioDefaultDeviceChangedEvent")
        {
            // All four audio device events (default change, added, removed and state change) share
            // one handler, which receives the original event and so can still tell them apart by
            // name.
            SmartNoiseCancelledAgent.GetInstance().AudioChangedEventHandle(@event);
        }
        else if (@event.Name == "AudioDeviceAddedEvent")
        {
            SmartNoiseCancelledAgent.GetInstance().AudioChangedEventHandle(@event);
        }
        else if (@event.Name == "AudioDeviceRemovedEvent")
        {
            SmartNoiseCancelledAgent.GetInstance().AudioChangedEventHandle(@event);
        }
        else if (@event.Name == "AudioDeviceStateChangedEvent")
        {
            SmartNoiseCancelledAgent.GetInstance().AudioChangedEventHandle(@event);
        }
        else if (@event.Name == "MsgDisplayResult_Notification")
        {
            EarphoneTwsAgent.Instance.MsgDisplayResultNotificationEventHandle(@event);
        }
        else if (@event.Name == "BtDeviceRemovedEvent")
        {
            EarphoneTwsAgent.Instance.BtDeviceRemovedEventHandle(@event);
        }
        else if (@event.Name == "PostOOBEQuietPeriodEndEvent")
        {
            LogUtil.Logger.Info("Receive PostOOBEQuietPeriodEndEvent");
            EarphoneTwsAgent.Instance.PostOOBEQuietPeriodEndEventHandle(@event);
        }
        else if (@event.Name == "TapToPair")
        {
            LogUtil.Logger.Info("Receive TapToPair");
            // Tap-to-pair ability is checked again for every event, so a PC without the ability
            // drops the event after logging it.
            if (EarphoneTwsAgent.Instance.GetTapToPairAbility())
                EarphoneTwsAgent.Instance.TapToPairEventHandle(@event);
            else
                LogUtil.Logger.Info("PC hasnot TTP ability,return.");
        }
    }

    public static void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
    {
        // Only Uninstall is handled; AddinEntry resets the noise-cancel agent after this returns.
        if (eventArgs.Trigger == AppxDeploymentTrigger.Uninstall)
        {
            LogUtil.Logger.Info("Receive OnAppxDeploymentEvent: Uninstall");
            EarphoneTwsAgent.Instance.Uninstall();
        }
    }

    /// <summary>
    /// This is empty. AddinEntry calls it at the end of logon handling, but never after either
    /// early return.
    /// </summary>
    public static void OnSessionChange(SessionChangeEventArgs eventArgs)
    {
    }

    public static void OnRegistryChange(RegistryChangeEventArgs eventArgs)
    {
        // The key path must match this exact uppercase text, because == is an ordinal comparison
        // even though registry paths are not case-sensitive.
        if (eventArgs.KeyPath == "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432NODE\\ELEVOCSTATUS\\SELFLERNNING")
        {
            if (eventArgs.ValueName == "Opened")
            {
                // When Opened becomes "0" while the mic and speaker are active, the method returns
                // at once. That skips both the meeting-mode change and the auto-record update, so
                // auto-record stays as it was.
                if (eventArgs.NewValue == "0")
                {
                    if (SmartNoiseCancelledAgent.GetInstance().GetMicAndSpeakerActiveStaus())
                    {
                        LogUtil.Logger.Info("Receive Registry Change: Exit live but MicAndSpeaker Active");
                        return;
                    }

                    SmartNoiseCancelledAgent.GetInstance().SetMeetingEnhanceMode(false);
                }

                // Any Opened value other than "1" turns auto-record off, including "0" once the
                // guard above has passed and a null value.
                SmartNoiseCancelledAgent.GetInstance().SetAutoRecordStaus(eventArgs.NewValue == "1");
            }
            else if (eventArgs.ValueName == "IsMeeting")
            {
                // Whatever the new IsMeeting value is, auto-record is switched on; the value
                // itself is never inspected.
                SmartNoiseCancelledAgent.GetInstance().SetAutoRecordStaus(true);
            }

            LogUtil.Logger.Info("Receive Registry Change -> Registry value " + eventArgs.NewValue);
        }
    }

    public static void OnPowerEvent(PowerEventArgs eventArgs)
    {
        // Only hibernate, suspend and standby are handled; resume and other power triggers fall
        // through with no action. Meeting mode is turned off before keep-alive is disabled.
        if (eventArgs.Trigger == PowerTrigger.Hibernate || eventArgs.Trigger == PowerTrigger.EnterSuspend ||
            eventArgs.Trigger == PowerTrigger.EnterStandby)
        {
            SmartNoiseCancelledAgent.GetInstance().SetMeetingEnhanceMode(false);
            SmartNoiseCancelledAgent.GetInstance().ToggleKeepAlive(false);
            LogUtil.Logger.Info(string.Format("Receive Power Event -> {0}, Exit persistent mode.", eventArgs.Trigger));
        }
    }
}
