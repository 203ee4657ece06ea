/*
 * Carries out the user's choice on a toolbar toast or a privacy reminder notification. For the
 * three toast IDs, text in NotificationArguments selects pin-to-taskbar, not-now or never-show.
 * Pin and not-now may launch a file from the battery-gauge plugin folder, and only after
 * FileValidator reports no trust error. Each of the three choices records display info in a
 * per-user registry key and sends a telemetry event in the background. For the four privacy IDs, a
 * remind choice increments a per-notification later-count stored through PrivacyRegistryAgent.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using GenericMessagingAddin.PayloadTypes.Messaging;
using Microsoft.Win32;
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Serializer = Evritra.Modern.Utilities.Services.Serializer;
using UsageReminder.Services;
using UsageReminder.Utilities;
using Evritra.VantageService.Utilities.TelemetryClient;

namespace UsageReminder
{
    public class VantageToolbarToastAgent
    {
        // the ID string for each Toast type
        private static readonly string _VttOnlineMessageId = "B5E6ED0C-3AE8-4435-B6F1-596F946450B6";
        private static readonly string _VttOfflineMessageId = "529387D9-83A2-418E-90A7-3FBBF6E0A12D";
        private static readonly string _VttNewOsMessageId = "7CC4E9F6-3753-5150-969D-242F57861FE6";

        /// <summary>
        /// The privacy IDs are declared const, unlike the three above, because
        /// OnReceivePrivacyMsgAction uses them as switch case labels.
        /// </summary>
        private const string _vttPrivacyCalculate = "D971231A-2525-45DB-8372-5A2AFFD024E3";
        private const string _vttPrivacyBreachcheck = "863A8C52-30EB-4BEA-8B40-5DBCD354FDFA";
        private const string _vttPrivacyTrackingTool = "97501F0D-DE1C-4274-B518-E8D745C193C9";
        private const string _vttPrivacyPassword = "29E9679E-5147-46FD-9C45-A7A52ECCAC34";

        /// <summary>
        /// Shared by every instance and created lazily on the first call to SendMetricsData.
        /// </summary>
        private static TelemetryLogger _telemetryLogger = null;
        /// <summary>
        /// The telemetry task name, plus the three action values that can be sent with it.
        /// </summary>
        private static readonly string _vttMetricsTaskname = "HardwareSettings.PinVantageToolbarToast";
        private static readonly string _vttActionPinTaskbar = "HardwareSettings.PinVantageToolbarToast.PinToTaskbar";
        private static readonly string _vttActionNotNow = "HardwareSettings.PinVantageToolbarToast.NotNow";
        private static readonly string _vttActionNeverShow = "HardwareSettings.PinVantageToolbarToast.NeverShow";

        public VantageToolbarToastAgent()
        {

        }

        /// <summary>
        /// Receive message from vantage center
        /// </summary>
        /// <param name="event"></param>
        public bool HandleReceiveMessageFromVantageToolbarToast(Event @event)
        {
            Logger.Log(Logger.Level.Info, "VTT - HandleReceiveMessageFromVantageToolbarToast");

            // A payload that fails to deserialize returns false without logging.
            var payLoadEventArgs = Serializer.Deserialize<NotificationAction>(@event.EventArgs);
            if (payLoadEventArgs == null)
            {                
                return false;
            }
            return OnReceiveMessageAction(payLoadEventArgs);
        }

        /// <summary>
        /// Process the button click action.
        /// </summary>
        /// <param name="action"></param>
        private bool OnReceiveMessageAction(NotificationAction action)
        {
            Logger.Log(Logger.Level.Info, "VTT - OnReceiveMessageAction id = [" +
                                                           action.NotificationID + "] plugin = [" +
                                                           action.PluginName + "] arg = [" +
                                                           action.NotificationArguments + "]");
            // Any ID other than the three toast IDs is checked against the privacy IDs. An ID in
            // neither set returns false, which is the only way this method returns false.
            if (!string.Equals(action.NotificationID, _VttOnlineMessageId, StringComparison.InvariantCultureIgnoreCase)
                && !string.Equals(action.NotificationID, _VttOfflineMessageId, StringComparison.InvariantCultureIgnoreCase)
                && !string.Equals(action.NotificationID, _VttNewOsMessageId, StringComparison.InvariantCultureIgnoreCase))
            {
                Logger.Log(Logger.Level.Info, "VTT - OnReceiveMessageAction error: illegal NotificationID, judge if it is privacy notificationID.");
                if (string.Equals(action.NotificationID, _vttPrivacyCalculate, StringComparison.InvariantCultureIgnoreCase)
                    || string.Equals(action.NotificationID, _vttPrivacyBreachcheck, StringComparison.InvariantCultureIgnoreCase)
                    || string.Equals(action.NotificationID, _vttPrivacyTrackingTool, StringComparison.InvariantCultureIgnoreCase)
                    || string.Equals(action.NotificationID, _vttPrivacyPassword, StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.Log(Logger.Level.Info, "OnReceiveMessageAction, it is a privacy message.");
                    OnReceivePrivacyMsgAction(action);
                    // Privacy IDs return true whatever the choice, even when no remind choice is
                    // present and nothing is recorded.
                    return true;
                }
                return false;
            }

            // Choices are found by substring search and tested in this order. Arguments containing
            // both pintaskbar and notnow therefore run only the pin branch.
            if (action.NotificationArguments.Contains("choice=pintaskbar"))
            {
                Logger.Log(Logger.Level.Info, "VTT - OnReceiveMessageAction choice=pintaskbar or content");
                MsgPinToTaskbar();
                // Each branch sends its metrics after the local action. The send runs on a
                // background task, so this method does not wait for it.
                SendMetricsData(_vttActionPinTaskbar);
            }
            else if (action.NotificationArguments.Contains("choice=notnow"))
            {
                Logger.Log(Logger.Level.Info, "VTT - OnReceiveMessageAction choice=notnow");
                MsgNotNow();
                SendMetricsData(_vttActionNotNow);
            }
            else if (action.NotificationArguments.Contains("choice=nevershow"))
            {
                Logger.Log(Logger.Level.Info, "VTT - OnReceiveMessageAction choice=nevershow");
                MsgNeverShow();
                SendMetricsData(_vttActionNeverShow);
            }
            // A toast ID with no recognized choice still returns true, with no action taken.
            return true;
        }

        private void OnReceivePrivacyMsgAction(NotificationAction action)
        {
            // Only the remind choice is acted on; any other arguments on a privacy notification
            // leave the registry unchanged.
            if (action.NotificationArguments.Contains("choice=remind"))
            {
                Logger.Log(Logger.Level.Info, "OnReceiveMessageAction choice=remind");
                // Each privacy ID maps to its own later-count value name, so counts are kept
                // separately for each notification.
                switch (action.NotificationID)
                {
                    case _vttPrivacyBreachcheck:
                        UpdateRegistryPrivacyInfo(Constants.PrivacyBreachReminderLaterCount);
                        break;
                    case _vttPrivacyCalculate:
                        UpdateRegistryPrivacyInfo(Constants.PrivacyCalculateReminderLaterCount);
                        break;
                    case _vttPrivacyTrackingTool:
                        UpdateRegistryPrivacyInfo(Constants.PrivacyTrackerReminderLaterCount);
                        break;
                    case _vttPrivacyPassword:
                        UpdateRegistryPrivacyInfo(Constants.PrivacyPasswordReminderLaterCount);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the current count as a string, adds one and writes it back. A missing or empty
        /// value starts from 0, so the first remind writes 1 and a stored 2 becomes 3. If the
        /// stored value is not numeric, Convert.ToInt32 throws and the exception leaves this
        /// method.
        /// </summary>
        private void UpdateRegistryPrivacyInfo(String registryKey)
        {
            PrivacyRegistryAgent registryAgent = new PrivacyRegistryAgent();
            registryAgent.GetRegistry();
            
            var strLaterCount = registryAgent.GetRegistryValue(registryKey);
            var laterCount = 0;
            if (!string.IsNullOrEmpty(strLaterCount))
            {
                laterCount = Convert.ToInt32(strLaterCount);
            }
            laterCount++;
            registryAgent.SetRegistryValues(registryKey, Convert.ToString(laterCount));
        }

        private void MsgPinToTaskbar()
        {
            try
            {
                // Falls back to a fixed ProgramData path if the folder lookup returns null.
                var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (commonAppData == null)
                {
                    commonAppData = @"C:\ProgramData";
                }
                var pluginFolder = commonAppData + @"\Evritra\ImController\Plugins\EvritraBatteryGaugePackage";
                // The plugin has separate x64 and x86 folders, chosen by the operating system's
                // bitness rather than this process's.
                if (Environment.Is64BitOperatingSystem)
                {
                    pluginFolder += "\\x64\\";
                }
                else
                {
                    pluginFolder += "\\x86\\";
                }

                var lnkPath = pluginFolder + "ShowBatteryGauge.lnk";  
                var dllPath = pluginFolder + "EvritraBatteryGaugePackage.dll";
                var hasLnkFile = System.IO.File.Exists(lnkPath);
                var hasDllFile = System.IO.File.Exists(dllPath);
                // The shortcut is launched only when both files exist and the DLL, not the
                // shortcut, passes the trust check. If not, nothing runs, but the registry is
                // still updated below.
                if (hasLnkFile && hasDllFile)
                {
                    if (IsFileTrusted(dllPath))
                    {
                        Process.Start(lnkPath);
                    }
                }
                else
                {
                    Logger.Log(Logger.Level.Info, "VTT - MsgPinToTaskbar - file not exist: lnk - " + lnkPath + ", dll - " + dllPath);
                }
                // Passed true even when nothing was launched, so choosing pin always writes
                // DisplayTimes exactly as never-show does.
                UpdateRegDisplayInfo(true);
            }
            catch (Exception exc)
            {
                Logger.Log(Logger.Level.Error, "VTT - Exception occured in MsgPinToTaskbar, error message: " + exc.Message);
            }
        }

        private void MsgNotNow()
        {
            var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (commonAppData == null)
            {
                commonAppData = @"C:\ProgramData";
            }
            // Looks for the x86 copy first and falls back to the x64 path only if it is absent. If
            // neither exists, the x64 path is the one logged.
            var lnkPath = commonAppData + @"\Evritra\ImController\Plugins\EvritraBatteryGaugePackage\x86\ToolbarLearnMore.exe";
            if (!System.IO.File.Exists(lnkPath))
            {
                lnkPath = commonAppData + @"\Evritra\ImController\Plugins\EvritraBatteryGaugePackage\x64\ToolbarLearnMore.exe";
            }

            if (System.IO.File.Exists(lnkPath))
            {
                // The executable itself is trust-checked before it is launched.
                if (IsFileTrusted(lnkPath))
                {
                    Process.Start(lnkPath);
                }
            }
            else
            {
                Logger.Log(Logger.Level.Info, "VTT - MsgNotNow - file not exist: " + lnkPath);
            }
            // Passing false keeps the stored DisplayTimes count instead of overwriting it with 4.
            UpdateRegDisplayInfo(false);
        }

        private void MsgNeverShow()
        {
            // Never-show only writes the registry; it launches nothing.
            UpdateRegDisplayInfo(true);
        }

        /// <summary>
        /// Update the registry entry to record the show information.
        /// </summary>
        /// <param name="bNeverShow"></param>
        private void UpdateRegDisplayInfo(bool bNeverShow)
        {
            // Opens or creates the BatteryGaugeToast key under the current user, stamps
            // LastDisplayTime, then writes DisplayTimes. Registry errors are logged and swallowed.
            try
            {
                var system = Registry.CurrentUser;
                var subkey = system.OpenSubKey(@"Software\Evritra\BatteryGaugeToast", true);
                if (subkey == null)
                {
                    subkey = system.CreateSubKey(@"Software\Evritra\BatteryGaugeToast");
                }

                if (subkey == null)
                {
                    return;
                }

                // The time is stored as a Windows file time, from ToFileTime on the current time,
                // in a QWORD value.
                subkey.SetValue("LastDisplayTime", DateTime.Now.ToFileTime(), RegistryValueKind.QWord);

                // DisplayTimes defaults to 1 when absent and otherwise keeps its stored value.
                // With bNeverShow false, an absent value is written as 1 and a stored 2 stays 2.
                // With bNeverShow true, the value is written as 4 every time.
                var displayTimes = 1;
                var displayTimesObj = subkey.GetValue("DisplayTimes");
                if (displayTimesObj != null)
                {
                    displayTimes = Convert.ToInt32(displayTimesObj);
                }

                if (bNeverShow)
                {
                    displayTimes = 4;
                }

                subkey.SetValue("DisplayTimes", displayTimes, RegistryValueKind.DWord);
                subkey.Close();
            }
            catch (Exception exc)
            {
                Logger.Log(Logger.Level.Error, "VTT - Exception occured in UpdateRegDisplayInfo, error message: " + exc.Message);
            }
        }

        /// <summary>
        /// Create task action for telemetry
        /// </summary>
        /// <param name="strActionParam"></param>
        /// <returns></returns>
        private static object CreateTaskAction(string strActionParam)
        {
            // Every field except the action value is fixed, including the task name and a
            // currentState of "0".
            return new
            {
                name = _vttMetricsTaskname,
                microType = "request",
                source = "user",
                action = strActionParam,
                currentState = "0"
            };
        }

        /// <summary>
        /// Send metrics of the action to server by telemetry.
        /// </summary>
        /// <param name="strActionParam"></param>
        private void SendMetricsData(string strActionParam)
        {
            // The task is started but not awaited, so callers return at once and any failure is
            // only logged inside the task.
            Task.Run(() =>
            {
                try
                {
                    if (_telemetryLogger == null)
                    {
                        // Created on the first send and reused by later sends through the static
                        // field.
                        _telemetryLogger = new TelemetryLogger("EvritraCompanionAppPlugin", "1.0.0.0", "appKey");
                    }

                    if (_telemetryLogger != null)
                    {
                        _telemetryLogger.LogEvent("TaskAction", CreateTaskAction(strActionParam), null);
                    }
                }
                catch (Exception exc)
                {
                    Logger.Log(Logger.Level.Error, "VTT - Exception occured in SendMetricsData, error message: " + exc.Message);
                }
            });
        }

        /// <summary>
        /// Verify the file signature.
        /// </summary>
        /// <param name="filePath"> file full path</param>
        /// <returns></returns>
        private bool IsFileTrusted(string filePath)
        {
            // Starts false, so an exception from FileValidator, or any status other than NoError,
            // means the file is not launched.
            bool result = false;
            try
            {
                // The start time is kept only to log how long the trust check took.
                DateTime startTime = DateTime.Now;
                TrustStatus trustResult = FileValidator.GetTrustStatus(filePath);
                Logger.Log(Logger.Level.Info, string.Format("CheckIfTrusted.GetTrustStatus finished, GetTrustStatus result: {0}, time cost: {1}.", trustResult, DateTime.Now - startTime));

                if (trustResult == TrustStatus.NoError)
                {
                    result = true;
                }
                else
                {
                    Logger.Log(Logger.Level.Info, string.Format("CheckIfTrusted: file not trusted, filepath:{0}, status: {1}.", filePath, trustResult));
                }
            }
            catch (Exception exc)
            {
                Logger.Log(Logger.Level.Error, "CheckIfTrusted failed, error message: " + exc.Message);
            }

            return result;
        }
    }
}
