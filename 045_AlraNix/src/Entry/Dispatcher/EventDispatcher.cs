/*
 * Routes service events to the widget host process. Custom events are sent to the host over RPC,
 * but a message notification relaunches the host with the notification's arguments when the host
 * is not running. When the last ElbeVo process exits, the host is asked to quit and is killed if
 * that request fails. A session logon or unlock records the host path and may launch the host,
 * with the undelayed handler serialized by a lock. The other handlers are empty, and QuoteArgument
 * builds the quoted command-line values used when relaunching.
 */
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using AlraNix.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WidgetShared;
using WidgetShared.Model;
using WidgetShared.Utilities;
using static Evritra.VantageService.Utilities.EventHub.EventArgs.SessionChangeEventArgs;

namespace AlraNix.Entry.Dispatcher
{
    public static class EventDispatcher
    {
        /// <summary>
        /// Held across the whole of OnUnDelayedSessionChange, so two session events arriving close
        /// together cannot both find the host absent and launch it twice.
        /// </summary>
        private static readonly object _sessionChangeLock = new object();

        /// <summary>
        /// Every custom event goes through ForwardEventToWidgetHost, which catches and logs its own
        /// exceptions, so nothing is thrown back to the event source.
        /// </summary>
        public static void OnCustomEvents(Evritra.VantageService.Utilities.EventHub.EventArgs.Event @event)
        {
            // send custom event to widget's host process
            ForwardEventToWidgetHost(@event.Name, @event.EventArgs);
        }

        public static void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
        }

        public static void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
        }

        public static void OnProcMonEvent(ProcessMonitorEventArgs eventArgs)
        {
            // The path test is a case-sensitive substring match, and only the exit trigger is
            // handled; a start of ElbeVo does nothing here.
            if (eventArgs.ProcessFullPath.Contains("ElbeVo.exe") && eventArgs.Trigger == ProcMonitorTrigger.ProcessExit)
            {
                try
                {
                    // If any process named ElbeVo is still alive, the host is left running; only
                    // the exit of the last instance shuts it down.
                    if (System.Diagnostics.Process.GetProcessesByName("ElbeVo").Length != 0)
                    {
                        LogUtil.Logger.Info($"OnProcMonEvent ElbeVo.exe exit event ignored since another process is running.");
                        return;
                    }
                    // A polite quit through the control contract comes first; a null response or
                    // any nonzero ErrorCode falls back to killing the host by name and executable
                    // path.
                    Response response = Response.FromJson(WidgetHostRpcClientHelper.SendContractToHost(AddinConstant.ContractForHostControl, "Quit", null));
                    if (response == null || response.ErrorCode != 0)
                    {
                        // send command failed, kill it.
                        string appPath = PathUtil.GetWidgetHostExePath();
                        ProcessUtil.KillProcessByName(PathUtil.GetHostName(), appPath);
                    }

                    LogUtil.Logger.Info($"OnProcMonEvent exit widget host: {response?.ToJson()}");
                    LogUtil.Logger.Info($"OnProcMonEvent exit widget host success.");
                }
                catch (Exception ex)
                {
                    PayloadTypes.ExceptionResponse exRes = new PayloadTypes.ExceptionResponse();
                    exRes.Message = ex.Message;

                    LogUtil.Logger.Error($"OnProcMonEvent exit widget host failed error: {ex.Message}");
                }
            }
        }

        public static void OnDeviceChange(DeviceChangeEventArgs eventArgs)
        {
        }

        public static void OnNetworkChange(NetworkChangeEventArgs eventArgs)
        {
        }

        public static void OnPowerEvent(PowerEventArgs eventArgs)
        {
        }

        public static void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Only logon is acted on here, and only to record the host path; starting the host is left
        /// to OnUnDelayedSessionChange.
        /// </summary>
        public static void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            // collect host path while starting
            if (eventArgs.Trigger == SessionChangeTrigger.SessionLogon)
            {
                RegForAmoHelper.RecordHostPathInReg();
            }
        }

        public static void OnUnDelayedSessionChange(SessionChangeEventArgs eventArgs)
        {
            lock (_sessionChangeLock)
            {
                LogUtil.Logger.Info($"OnUnDelayedSessionChange: {eventArgs.Trigger}");
                // Any trigger other than logon or unlock leaves this false, so no launch happens
                // for those triggers.
                bool needStartWidgetHost = false;
                string triggerParam = string.Empty;

                if (eventArgs.Trigger == SessionChangeTrigger.SessionLogon)
                {
                    // collect host path while starting
                    RegForAmoHelper.RecordHostPathInReg();

                    // On logon the launch needs the stored value to be exactly "Enable" (the
                    // comparison is case-sensitive) plus the RegUtil check; unlike unlock, the
                    // WidgetEnabled setting is not consulted.
                    string autoStartKeyValue = AddinSetting.CurrentUser.Read(AddinConstant.StartUpKey);
                    LogUtil.Logger.Info($"OnUnDelayedSessionChange[SessionLogon] " + AddinConstant.StartUpKey + " value is " + autoStartKeyValue);
                    // if auto start is enabled by 3rd app
                    if (!string.IsNullOrEmpty(autoStartKeyValue) && autoStartKeyValue.Equals("Enable")
                        && Util.RegUtil.IsBaiyingAutoStartUp())
                    {
                        needStartWidgetHost = true;
                    }
                    // The trigger flag goes to LaunchWidget together with the trigger's name, so
                    // the host can tell how it was started.
                    triggerParam = "--StartInSessionLogon";
                }
                else if (eventArgs.Trigger == SessionChangeTrigger.SessionUnlock)
                {
                    // collect host path while starting
                    RegForAmoHelper.RecordHostPathInReg();
                    // start widget's host process when unlock session
                    needStartWidgetHost = ((ILocalSettingsManager)new LocalSettingsManager()).WidgetEnabled() && Util.RegUtil.IsBaiyingAutoStartUp();
                    triggerParam = "--StartInSessionUnlock";
                }

                // check if needs start widget
                if (needStartWidgetHost && WidgetProcessNotExist())
                {
                    // Runs only when a launch was chosen and WidgetProcessNotExist reports the
                    // host is absent, so an already running host is never started twice.
                    WidgetShared.Utilities.ProcessUtil.LaunchWidget(triggerParam, eventArgs.Trigger.ToString());
                }
            }
        }

        public static void OnWlanEvent(WlanEventArgs eventArgs)
        {
        }

        private static bool WidgetProcessNotExist()
        {
            string appPath = PathUtil.GetWidgetHostExePath();
            // A status of 0 means running, matching the check in ForwardEventToWidgetHost; any
            // other status counts as not running.
            return ProcessUtil.GetProcessStatusByName(PathUtil.GetHostName(), appPath) != 0;
        }

        private static void ForwardEventToWidgetHost(string eventName, string payload)
        {
            try
            {
                if (eventName == "AlraNix_MessagingNotification") // wake up when message
                {
                    string appPath = PathUtil.GetWidgetHostExePath();

                    MessagingNotification notification = SerializeUtil.Serialization<MessagingNotification>.FromJson(payload);
                    // Strips a leading "PARAM?" in any letter case, for example "param?id=5"
                    // becomes "id=5"; a null notification or null arguments skip this step.
                    if (notification?.NotificationArguments?.StartsWith(@"PARAM?", StringComparison.InvariantCultureIgnoreCase) == true) // extract "PARAM?" prefix
                    {
                        notification.NotificationArguments = notification.NotificationArguments.Remove(0, @"PARAM?".Length);
                    }
                    // When the host is running, it receives only the stripped notification
                    // arguments, not the raw JSON payload.
                    if (ProcessUtil.GetProcessStatusByName(PathUtil.GetHostName(), appPath) == 0) // running
                    {
                        // send data
                        string sendResult = WidgetHostRpcClientHelper.SendContractToHost(
                            AddinConstant.ContractForCustomerEvent,
                            eventName,
                            notification?.NotificationArguments);
                        LogUtil.Logger.Info("ForwardEventToWidgetHost " + eventName + "-" + payload + " response: " + sendResult);
                    }
                    else
                    {
                        string processWorkDir = PathUtil.GetWidgetHostDir();
                        LogUtil.Logger.Info("begin to restart ObnoRo by status record");

                        // restart
                        string param = @"--StartByToastNotification";
                        // Only a null setting falls back to DefaultEntry; an empty string is
                        // passed on as an empty quoted entry.
                        string currentEntry = AddinSetting.CurrentUser.Read(AddinConstant.WidgetCurrentEntry);
                        if (currentEntry == null)
                        {
                            currentEntry = AddinConstant.DefaultEntry;
                        }
                        // For entry X on an AMO machine with arguments id=5, the command line
                        // becomes: --StartByToastNotification --entry "X" --AMO
                        // --msgNotificationArgs "id=5".
                        param += @" --entry " + QuoteArgument(currentEntry);

                        if (AmoAgent.GetInstance().IsAmo)
                        {
                            param += @" --AMO";
                        }
                        // Null arguments quote to an empty string, so the flag is then followed by
                        // nothing.
                        param += @" --msgNotificationArgs " + QuoteArgument(notification?.NotificationArguments);
                        if (!ProcessUtil.StartProcess(processWorkDir, appPath, param))
                        {
                            LogUtil.Logger.Error("restart ObnoRo by status record failed.");
                        }
                    }
                }
                else
                {
                    // send data
                    string sendResult = WidgetHostRpcClientHelper.SendContractToHost(
                        AddinConstant.ContractForCustomerEvent,
                        eventName,
                        payload);
                    // Other events are sent verbatim with no check that the host is running;
                    // whatever the send returns is only logged.
                    LogUtil.Logger.Info("ForwardEventToWidgetHost " + eventName + "-" + payload + " response: " + sendResult);

                }
            }
            catch (Exception ex)
            {
                // The full payload is written to the error log, and the exception is not rethrown.
                LogUtil.Logger.Error("ForwardEventToWidgetHost error, eventName: " + eventName + ", payload: " + payload + ", error: " + ex.Message);
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes it so the Windows command-line parser reads
        /// it back unchanged; null yields an empty string rather than a pair of quotes.
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            if (arg == null)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                // Backslashes are only counted here, because how many to emit depends on whether a
                // quote follows them.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Backslashes before a quote are doubled and one more escapes the quote: a\"b
                    // becomes "a\\\"b".
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Backslashes followed by an ordinary character are emitted as they are.
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
