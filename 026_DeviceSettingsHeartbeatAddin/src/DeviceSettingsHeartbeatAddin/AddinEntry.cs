/*
 * Runs the addin's event hooks. Requests go straight to RequestDispatcher. Scheduler and session
 * events trigger daily housekeeping, gated by seconds-since-1970 timestamps kept under
 * Helper.REGKEY_HEARTBEAT_ADDIN in the current user's registry. A gated task is due when the
 * calendar date of its stored value is before today. Heartbeat metrics also depend on toggles
 * under Software\Evritra\Metrics. Custom events are routed to the toast and engagement agents, and
 * a change to the MoccaMode Mode value forwards its parsed old and new values.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DeviceSettingsHeartbeatAddin.Toast;
using DeviceSettingsHeartbeatAddin.UserEngagementData;
using Evritra.Modern.Contracts.Battery.Common;
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Microsoft.Win32;

namespace DeviceSettingsHeartbeatAddin
{
    /// <summary>
    /// Entry.
    /// </summary>
    [System.ComponentModel.Composition.Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        /// <summary>
        /// Initializes a new instance of the AddinEntry class.
        /// </summary>
        public AddinEntry() : base()
        {
        }

        #region Properties

        /// <summary>
        /// Gets name of this Addin.
        /// </summary>
        public override string Name
        {
            get
            {
                return "DeviceSettingsHeartbeatAddin";
            }
        }

        #endregion Properties

        #region Operations

        /// <summary>
        /// Handle request from other Vantage Addins.
        /// </summary>
        /// <param name="req">request data.</param>
        /// <param name="progressCallback">callback to send progress to caller.</param>
        /// <returns>response data.</returns>
        [ExcludeFromCodeCoverage]
        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        /// <summary>
        ///     Scheduler Event for Addin
        /// </summary>
        /// <param name="eventArgs"></param>
        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            // The null-conditional call logs null for a null eventArgs; nothing else here reads
            // eventArgs, so every schedule event takes the same path.
            LogUtil.Logger.Info(eventArgs?.ToIntentedJson());

            // The order is menu check, then heartbeat metrics, then the file assistant tag.
            // UpdateMenuItem has no catch of its own, so an exception from it would skip the two
            // later steps.
            UpdateMenuItem();
            UpdateHeartbeatMetrics();
            Entry.FileAssistantTag.UpdateFileAssistantTagByHypothesis();

        }

        /// <summary>
        ///     Session Notify for Addin
        /// </summary>
        /// <param name="eventArgs"></param>
        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            LogUtil.Logger.Info(eventArgs?.ToIntentedJson());

            // Session changes refresh the menu and the file assistant tag, but not heartbeat
            // metrics, which only the scheduler triggers.
            UpdateMenuItem();

            Entry.FileAssistantTag.UpdateFileAssistantTagByHypothesis();

        }

        /// <summary>
        /// custom events. Example:<see cref="Evritra.VantageService.Utilities.EventHub.EventCenter.NotifyCustomNamedEvent(string)"/>
        /// </summary>
        /// <param name="e"></param>
        public override void OnCustomEvents(Event e)
        {
            // A null event is ignored. Names are compared with case-sensitive ==, and unrecognized
            // names fall through with no effect.
            if (null != e)
            {
                if (e.Name == "PostOOBEQuietPeriodEndEvent")
                {
                    LogUtil.Logger.Info("PostOOBEQuietPeriodEndEvent Trigger");

                    DiscoveryPageToastAgent toastAgent = DiscoveryPageToastAgent.Instance;
                    toastAgent.PopupToast();
                }
                else if (e.Name == "DeviceSettingsHeartbeatAddin_MessagingNotification")
                {
                    DiscoveryPageToastAgent.Instance.ReceiveNotifyMessageCallback(e);
                }
                else if (e.Name == "PowerStatusChangeEvent")
                {
                    UserEngagementDataAgent.Instance.UpdatePowerCondition();
                }
            }
        }

        /// <summary>
        /// OnRegistryChange for Addin.
        /// </summary>
        /// <param name="eventArgs"></param>
        public override void OnRegistryChange(RegistryChangeEventArgs eventArgs)
        {
            LogUtil.Logger.Info($"OnRegistryChange eventArgs: {eventArgs}");
            if (null == eventArgs)
            {
                LogUtil.Logger.Info($"OnRegistryChange eventArgs is null");
                return;
            }
            // Only this exact HKLM key path, compared case-insensitively, is acted on; changes
            // under any other key are only logged above.
            if (string.Equals(eventArgs.KeyPath, @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\MoccaMode", StringComparison.InvariantCultureIgnoreCase))
            {
                LogUtil.Logger.Info(@"SOFTWARE\Evritra\MoccaMode\" + eventArgs.ValueName + " is changed");

                if (string.Equals(eventArgs.ValueName, "Mode", StringComparison.InvariantCultureIgnoreCase))
                {
                    LogUtil.Logger.Info($"OnRegistryChange Yoga Mode Notify");
                    // Both values must parse. For example, OldValue "1" with NewValue "2" forwards
                    // (1, 2), while a null or non-numeric value on either side logs an error and
                    // forwards nothing.
                    if (int.TryParse(eventArgs.OldValue, out int oldValue) &&
                        int.TryParse(eventArgs.NewValue, out int newValue))
                    {
                        UserEngagementDataAgent.Instance.GetYogaModeUserEngagementData(oldValue, newValue);
                    }
                    else
                    {
                        LogUtil.Logger.Error("Failed to parse OldValue or NewValue to int.");
                    }
                }
            }
        }

        #endregion Operations

        #region Private

        /// <summary>
        /// Returns true when the date stored in HKCU value itemName is earlier than today, and
        /// writes nothing back. A missing key or value falls back to minLimit, which is a past
        /// date, so the result is true.
        /// </summary>
        private bool CheckMenuUpdateSpanTime(string itemName)
        {
            // minLimit is the number of seconds from the epoch to the start of 2000, 946,684,800.
            // maxLimit is the number of seconds up to DateTime.MaxValue, which keeps the later
            // multiplication by TicksPerSecond and the Add within range.
            long minLimit = (new DateTime(2000, 1, 1) - new DateTime(1970, 1, 1)).Ticks / TimeSpan.TicksPerSecond;
            long maxLimit = (DateTime.MaxValue - new DateTime(1970, 1, 1)).Ticks / TimeSpan.TicksPerSecond;
            long lastDetectTime = minLimit;

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Helper.REGKEY_HEARTBEAT_ADDIN))
            {
                if (key != null)
                {
                    // The unboxing cast needs a QWord value, which is how CheckSpanTime writes it.
                    // A value below minLimit is raised to it, giving a positive span. A value
                    // above maxLimit is lowered to it, giving a future date and a span of zero or
                    // less.
                    lastDetectTime = (long)key.GetValue(itemName, minLimit);
                    if (lastDetectTime < minLimit)
                    {
                        lastDetectTime = minLimit;
                    }
                    else if (lastDetectTime > maxLimit)
                    {
                        lastDetectTime = maxLimit;
                    }
                }
            }

            DateTime today = DateTime.Today;
            // Both sides are cut to dates. A stamp at 23:59 yesterday checked at 00:01 today gives
            // span 1 and true, though only two minutes have passed; a stamp from earlier today
            // gives 0 and false.
            DateTime dtLast = new DateTime(1970, 1, 1).Add(TimeSpan.FromTicks(lastDetectTime * TimeSpan.TicksPerSecond)).Date;
            int span = (today - dtLast).Days;

            LogUtil.Logger.Info($"key: {itemName} dtlast: {dtLast}, dtnow: {today}, span: {span}");

            if (span > 0)
            {
                return true;
            }

            // no save
            return false;
        }

        /// <summary>
        /// Uses the same date test as CheckMenuUpdateSpanTime, but on success it also stamps
        /// itemName with the current time. A second call on the same day therefore returns false,
        /// so each caller's task is reported due at most once per calendar day.
        /// </summary>
        private bool CheckSpanTime(string itemName)
        {
            long minLimit = (new DateTime(2000, 1, 1) - new DateTime(1970, 1, 1)).Ticks / TimeSpan.TicksPerSecond;
            long maxLimit = (DateTime.MaxValue - new DateTime(1970, 1, 1)).Ticks / TimeSpan.TicksPerSecond;
            long lastDetectTime = minLimit;

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Helper.REGKEY_HEARTBEAT_ADDIN))
            {
                if (key != null)
                {
                    lastDetectTime = (long)key.GetValue(itemName, minLimit);
                    if (lastDetectTime < minLimit)
                    {
                        lastDetectTime = minLimit;
                    }
                    else if (lastDetectTime > maxLimit)
                    {
                        lastDetectTime = maxLimit;
                    }
                }
            }

            DateTime today = DateTime.Today;
            DateTime dtLast = new DateTime(1970, 1, 1).Add(TimeSpan.FromTicks(lastDetectTime * TimeSpan.TicksPerSecond)).Date;
            int span = (today - dtLast).Days;

            LogUtil.Logger.Info($"key: {itemName} dtlast: {dtLast}, dtnow: {today}, span: {span}");

            if (span > 0)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Helper.REGKEY_HEARTBEAT_ADDIN))
                {
                    if (key != null)
                    {
                        // The seconds come from DateTime.Now, local wall-clock time, which matches
                        // the DateTime.Today used when the value is read back.
                        key.SetValue(itemName, (DateTime.Now - new DateTime(1970, 1, 1)).Ticks / TimeSpan.TicksPerSecond, RegistryValueKind.QWord);
                    }
                }

                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Probes the four REGVAL_BAIYING_* subkeys under HKLM in the 32-bit registry view and
        /// returns true at the first one present. Any exception is logged and yields false.
        /// </summary>
        private bool IsInstalledBaiyingApp()
        {
            bool bInstall = false;
            try
            {
                string[] regContents = {
                    Helper.REGVAL_BAIYING_DAAS,
                    Helper.REGVAL_BAIYING_MOBILE,
                    Helper.REGVAL_BAIYING_PRELOAD,
                    Helper.REGVAL_BAIYING_OFFICIAL
                };

                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    foreach (var item in regContents)
                    {
                        using (RegistryKey sub = key.OpenSubKey(item))
                        {
                            if (sub != null)
                            {
                                bInstall = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception on check Baiying installation: " + e.Message);
            }

            return bInstall;
        }

        private void UpdateMenuItem()
        {
            // CheckMenuUpdateSpanTime only reads LastMenuUpdateTime, so this branch fires on every
            // event until that value holds today's date.
            if (CheckMenuUpdateSpanTime(Helper.REGVAL_LAST_MENU_UPDATE_TIME))
            {
                LogUtil.Logger.Info("UpdateMenuItem->CheckMenuUpdateSpanTime True");
                Entry.MenuUpdate.CheckMenuStatus();
            }
            else
            {
                LogUtil.Logger.Info("UpdateMenuItem->CheckMenuUpdateSpanTime False");
            }
        }

        /// <summary>
        /// Decides which of three daily tasks are due and calls CheckMetricsStatus once with all
        /// three flags. Any exception, including one from a registry read or cast, is logged at
        /// Info level and ends the run.
        /// </summary>
        private void UpdateHeartbeatMetrics()
        {
            try
            {
                bool doSend = false;
                bool doSendBaiying = false;
                bool doCheckRouteCap = false;

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Evritra\Metrics"))
                {
                    if (key != null)
                    {
                        // Only the exact string "1" counts as on. A missing value defaults to "0",
                        // and a non-string value makes the cast throw into the catch below.
                        string vantage = (string)key.GetValue("com.evritra.companion", "0");
                        string baiying = (string)key.GetValue("baiying", "0");

                        doSend = (vantage == "1");
                        doSendBaiying = (baiying == "1");

                        LogUtil.Logger.Info("Metrics toggle status: Vantage=[" + vantage + "], Baiying=[" + baiying + "]");
                    }
                }

                // CheckSpanTime stamps the time as a side effect, so it is called only when the
                // toggle is on. Because of &&, the Baiying stamp is written only after the
                // installation check passes.
                if (doSend)
                {
                    doSend = CheckSpanTime(Helper.REGVAL_LAST_HEARTBEAT_METRIC_TIME);
                }

                if (doSendBaiying)
                {
                    doSendBaiying = IsInstalledBaiyingApp() && CheckSpanTime(Helper.REGVAL_LAST_BAIYING_HEARTBEAT_TIME);
                }

                doCheckRouteCap = CheckSpanTime(Helper.REGVAL_LAST_CHECK_ROUTECAP_TIME);

                // The timestamps are already written at this point, so a task requested today is
                // not requested again today even if CheckMetricsStatus fails.
                if (doSend || doSendBaiying || doCheckRouteCap)
                {
                    HeartBeatMetrics.CheckMetricsStatus(doSend, doSendBaiying, doCheckRouteCap);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("UpdateHeartbeatMetrics: " + e.Message);
            }
        }

        #endregion Private
    }
}
