/*
 * Decides whether each of five privacy toasts may be shown now and records when one is shown.
 * Every Should…Run method starts from IsReadyForPrivacyMessage, which needs a valid first-run time
 * plus an RPC check that the privacy feature is enabled. It then checks the privacy scan file in
 * the local application data folder, a Reminder Later count, and the dates stored through
 * PrivacyRegistryAgent. GetNotifications writes those dates, so the gap rules only see a message
 * as shown once it has been built. Registry, file and RPC failures are not caught in this class
 * and reach the caller.
 */
using System;
using System.IO;
using GarneVel;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UsageReminder.Model;
using UsageReminder.Strings;
using UsageReminder.Utilities;

namespace UsageReminder.Services
{
    public class PrivacyAgent
    {
        public enum Result
        {
            Success,
            Failure
        };
        private readonly InformationStack _infoStack;

        public PrivacyAgent(InformationStack infoStack)
        {
            _infoStack = infoStack;
            StringLoader.SetCulture();
        }

        /// <summary>
        /// Writes the current local time, formatted with Constants.DateTimeFormat, under the given
        /// key. IsLastNotifyTimeMoreThanDays later parses it back with Convert.ToDateTime, so the
        /// format must stay parseable.
        /// </summary>
        internal void UpdateRegistry(string privacyNotificationDate)
        {
            PrivacyRegistryAgent rAgent = new PrivacyRegistryAgent();
            rAgent.GetRegistry();
            rAgent.SetRegistryValues(privacyNotificationDate, DateTime.Now.ToString(Constants.DateTimeFormat));
        }

        /// <summary>
        /// Builds a notification carrying only the id and, as a side effect, stamps the matching
        /// notified-date key with the current time. Call it only when the toast really goes out,
        /// since that stamp drives the 1-, 3-, 7- and 30-day gaps below.
        /// </summary>
        internal Notification GetNotifications(string msgID)
        {
            Notification notification = new Notification();
            var currentDay = DateTime.Now;
            var rAgent = new PrivacyRegistryAgent();

            notification.Id = msgID;

            // Each of the five known ids has its own date key. Any other id still returns a
            // notification with only Id set and writes nothing.
            switch (msgID)
            {
                case "D971231A-2525-45DB-8372-5A2AFFD024E3":
                    UpdateRegistry(Constants.PrivacyCalculateNotifiedDate);
                    break;
                case "DF7DC35F-32E6-4CCD-8962-8DB854A76EF2":
                    UpdateRegistry(Constants.PrivacyTakingControlNotifiedDate);
                    break;
                case "863A8C52-30EB-4BEA-8B40-5DBCD354FDFA":
                    UpdateRegistry(Constants.PrivacyBreachAccountNotifiedDate);
                    break;
                case "97501F0D-DE1C-4274-B518-E8D745C193C9":
                    UpdateRegistry(Constants.PrivacyTrackingToolNotifiedDate);
                    break;
                case "29E9679E-5147-46FD-9C45-A7A52ECCAC34":
                    UpdateRegistry(Constants.PrivacyPasswordNotifiedDate);
                    break;
            }

            return notification;
        }

        /// <summary>
        /// The first-run time is checked first, and &amp;&amp; short-circuits, so the RPC in
        /// IsPrivacyEnable is only made when that check passes.
        /// </summary>
        private bool IsReadyForPrivacyMessage()
        {
            bool showPrivacyMessage = false;
            showPrivacyMessage = MachineInfoChecker.IsFirstRunMachineTimeValid();
            if (showPrivacyMessage && !IsPrivacyEnable())
            {
                showPrivacyMessage = false;
                Logger.Log(Logger.Level.Debug, "Privacy is disable for current user, will not show privacy message.");
            }

            return showPrivacyMessage;
        }

        /// <summary>
        /// Reads a counter stored as text. A missing or empty value means 0, and a non-numeric
        /// value makes Convert.ToInt32 throw.
        /// </summary>
        private int GetNotificationCount(string registryKey)
        {
            int countNumber = 0;
            var rAgent = new PrivacyRegistryAgent();
            rAgent.GetRegistry();
            string countStr = rAgent.GetRegistryValue(registryKey);
            if (string.IsNullOrEmpty(countStr))
            {
                countNumber = 0;
            }
            else
            {
                countNumber = Convert.ToInt32(countStr);
            }
            return countNumber;
        }

        /// <summary>
        /// Compares calendar dates only, ignoring time of day. Example: a stored date three days
        /// before today with days = 7 gives 3, which is below 7, so false. A missing date counts as
        /// 0 days, so with days ≥ 1 the answer is false.
        /// </summary>
        private bool IsLastNotifyTimeMoreThanDays(string notifyDateKey, int days)
        {
            bool isMeetRequirement = false;
            var rAgent = new PrivacyRegistryAgent();
            string existingDate = rAgent.GetRegistryValue(notifyDateKey);

            int existingDays = string.IsNullOrEmpty(existingDate) ? 0 : (DateTime.Now.Date - (Convert.ToDateTime(existingDate).Date)).Days;

            if (existingDays >= days)
            {
                isMeetRequirement = true;
            }

            return isMeetRequirement;
        }

        /// <summary>
        /// A message counts as shown once its date key holds any non-empty string.
        /// </summary>
        private bool HasMessageOnceShowUp(string registryKey)
        {
            var rAgent = new PrivacyRegistryAgent();
            string date = rAgent.GetRegistryValue(registryKey);
            if (string.IsNullOrEmpty(date))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Calculate-score toast: it needs readiness, no scan counters yet, fewer than two Reminder
        /// Later clicks, and at least 7 days since its last showing if it was shown before. The
        /// first showing has no date to wait for.
        /// </summary>
        internal bool ShouldCalculateScoreRun()
        {
            bool shouldRun = false;
            shouldRun = IsReadyForPrivacyMessage();
            if (shouldRun && IsPrivacyScan())
            {
                shouldRun = false;
                Logger.Log(Logger.Level.Debug, "Privacy has already scan, will not show privacy calculate message.");
            }

            // The count is read even when an earlier check has already failed; only the comparison
            // depends on shouldRun.
            int count = GetNotificationCount(Constants.PrivacyCalculateReminderLaterCount);
            if (shouldRun && count >= 2)
            {
                Logger.Log(Logger.Level.Debug, "User click Reminder Later more than twice, will not show it again.");
                shouldRun = false;
            }

            //Verify show privacy message requirement.
            if (shouldRun)
            {
                Logger.Log(Logger.Level.Debug, "check notify date, it should notify once a week.");

                if (HasMessageOnceShowUp(Constants.PrivacyCalculateNotifiedDate))
                {
                    shouldRun = IsLastNotifyTimeMoreThanDays(Constants.PrivacyCalculateNotifiedDate, 7);
                }
            }

            return shouldRun;
        }

        /// <summary>
        /// Take-control toast: shown at most once, only while no scan counter exists, and only once
        /// the calculate toast has been recorded at least one day earlier.
        /// </summary>
        internal bool ShouldTakeControlRun()
        {
            bool shouldRun = false;
            shouldRun = IsReadyForPrivacyMessage();
            if (shouldRun && HasMessageOnceShowUp(Constants.PrivacyTakingControlNotifiedDate))
            {
                Logger.Log(Logger.Level.Debug, "Privacy taking control message has once show up, will not show it again.");
                shouldRun = false;
            }

            if (shouldRun && IsPrivacyScan())
            {
                shouldRun = false;
                Logger.Log(Logger.Level.Debug, "Privacy is disable for current user, will not show privacy message.");
            }

            //Verify show privacy message requirement.
            if (shouldRun)
            {
                Logger.Log(Logger.Level.Debug, "check notify date, it should show up after 24hours of calculate message.");
                // A calculate toast that was never shown counts as 0 days here, so take-control
                // cannot appear until calculate was shown on an earlier day. Example: calculate
                // stamped yesterday gives 1 ≥ 1, so true.
                shouldRun = IsLastNotifyTimeMoreThanDays(Constants.PrivacyCalculateNotifiedDate, 1);
            }

            return shouldRun;
        }

        /// <summary>
        /// Breach-account toast: it needs at least one scan counter but no breached-accounts
        /// counter, and a 3-day gap after every privacy toast already shown. It also needs fewer
        /// than two Reminder Later clicks and 30 days since its own last showing.
        /// </summary>
        internal bool ShouldBreachAccountRun()
        {
            bool shouldRun = false;
            shouldRun = IsReadyForPrivacyMessage();

            if (shouldRun)
            {
                Logger.Log(Logger.Level.Debug, "Check AD police.");
                if (IsPrivacyScan() && !IsPrivacyBreachScan())
                {
                    shouldRun = true;
                }
                else
                {
                    shouldRun = false;
                    Logger.Log(Logger.Level.Debug, "Privacy has not scan or breach has scaned, will not show privacy message.");
                }
            }

            //Verify show privacy message requirement.
            if (shouldRun)
            {
                // This already requires 3 days since the breach toast's own last date; the 30-day
                // check below is the tighter limit for repeats.
                shouldRun = IsDaysAfterPrivacyScanMsg(3);
            }

            int count = GetNotificationCount(Constants.PrivacyBreachReminderLaterCount);
            if (shouldRun && count >= 2)
            {
                Logger.Log(Logger.Level.Debug, "User click Reminder Later more than twice, will not show it again.");
                shouldRun = false;
            }

            //Verify show privacy message requirement.
            if (shouldRun)
            {
               if (HasMessageOnceShowUp(Constants.PrivacyBreachAccountNotifiedDate))
                {
                    shouldRun = IsLastNotifyTimeMoreThanDays(Constants.PrivacyBreachAccountNotifiedDate, 30);
                }
            }

            return shouldRun;
        }

        /// <summary>
        /// True when the message was never shown, or was last shown at least the given number of
        /// days ago.
        /// </summary>
        private bool IsDaysAfterMsg(string msgKey, int days)
        {
            bool isEnable = true;
            if (HasMessageOnceShowUp(msgKey))
            {
                isEnable = IsLastNotifyTimeMoreThanDays(msgKey, days);
            }

            return isEnable;
        }

        /// <summary>
        /// Walks the five privacy date keys in turn and stops at the first that fails. Only the
        /// calculate and take-control keys use the days argument; the breach, tracker and password
        /// keys use 3, which is also the value every caller here passes.
        /// </summary>
        private bool IsDaysAfterPrivacyScanMsg(int days )
        {
            bool show = true;

            show = IsDaysAfterMsg(Constants.PrivacyCalculateNotifiedDate, days);

            if(show)
            {
                show = IsDaysAfterMsg(Constants.PrivacyTakingControlNotifiedDate, days);
            }

            if(show)
            {
                show = IsDaysAfterMsg(Constants.PrivacyBreachAccountNotifiedDate, 3);
            }

            if (show)
            {
                show = IsDaysAfterMsg(Constants.PrivacyTrackingToolNotifiedDate, 3);
            }

            if (show)
            {
                show = IsDaysAfterMsg(Constants.PrivacyPasswordNotifiedDate, 3);
            }
            return show;
        }

        /// <summary>
        /// Tracking-tool toast: same pattern as the breach toast, but it is blocked once the
        /// website-trackers counter is present. It uses its own Reminder Later count and its own
        /// date key for the 30-day repeat gap.
        /// </summary>
        internal bool ShouldTrackingToolRun()
        {
            bool shouldRun = false;
            shouldRun = IsReadyForPrivacyMessage();

            if (shouldRun)
            {
                Logger.Log(Logger.Level.Debug, "Check AD police.");
                if (IsPrivacyScan() && !IsPrivacyTrackerScan())
                {
                    shouldRun = true;
                }
                else
                {
                    shouldRun = false;
                    Logger.Log(Logger.Level.Debug, "Privacy has not scan or breach has scaned, will not show privacy message.");
                }
            }

            //Verify show privacy message requirement.
            if (shouldRun)
            {
                shouldRun = IsDaysAfterPrivacyScanMsg(3);
            }

            int count = GetNotificationCount(Constants.PrivacyTrackerReminderLaterCount);
            if (shouldRun && count >= 2)
            {
                Logger.Log(Logger.Level.Debug, "User click Reminder Later more than twice, will not show it again.");
                shouldRun = false;
            }

            //Verify show privacy message requirement.
            if (shouldRun)
            {
                if (HasMessageOnceShowUp(Constants.PrivacyTrackingToolNotifiedDate))
                {
                    shouldRun = IsLastNotifyTimeMoreThanDays(Constants.PrivacyTrackingToolNotifiedDate, 30);
                }
            }

            return shouldRun;
        }

        /// <summary>
        /// Password toast: same pattern again, keyed on the non-private-passwords counter, with its
        /// own Reminder Later count and date key.
        /// </summary>
        internal bool ShouldPasswordRun()
        {
            bool shouldRun = false;
            shouldRun = IsReadyForPrivacyMessage();

            if (shouldRun)
            {
                Logger.Log(Logger.Level.Debug, "Check AD police.");
                if (IsPrivacyScan() && !IsPrivacyPasswordScan())
                {
                    shouldRun = true;
                }
                else
                {
                    shouldRun = false;
                    Logger.Log(Logger.Level.Debug, "Privacy has not scan or breach has scaned, will not show privacy message.");
                }
            }

            //Verify show privacy message requirement.
            if (shouldRun)
            {
                shouldRun = IsDaysAfterPrivacyScanMsg(3);
            }

            int count = GetNotificationCount(Constants.PrivacyPasswordReminderLaterCount);
            if (shouldRun && count >= 2)
            {
                Logger.Log(Logger.Level.Debug, "User click Reminder Later more than twice, will not show it again.");
                shouldRun = false;
            }

            //Verify show privacy message requirement.
            if (shouldRun)
            {
                if (HasMessageOnceShowUp(Constants.PrivacyPasswordNotifiedDate))
                {
                    shouldRun = IsLastNotifyTimeMoreThanDays(Constants.PrivacyPasswordNotifiedDate, 30);
                }
            }

            return shouldRun;
        }

        /// <summary>
        /// Sends the DeviceFilter contract a "calc" request for the PrivacyTab hypothesis group.
        /// Only a result whose text is "enabled", in any letter case, counts as enabled; a null
        /// result counts as disabled.
        /// </summary>
        private bool IsPrivacyEnable()
        {
            bool enable = false;
            RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

            string payload = "{\"var\":\"HypothesisGroups.PrivacyTab\"}";
            Request rule = new Request
            {
                Contract = "Utilities.DeviceFilter",

                Command = "calc",
                Payload = payload
            };

            string ruleResponse = rpcClient.MakeRequest(rule.ToJson(), null, null);
            Logger.Log(Logger.Level.Info, "DeviceFilter response: " + ruleResponse);

            // The reply is an envelope whose Payload string is itself JSON, so it is parsed twice.
            Response outruleResponse = Serialization<Response>.FromJson(ruleResponse);
            DeviceFilterResult res = Serialization<DeviceFilterResult>.FromJson(outruleResponse.Payload);
            object obj = res.Result;
            if (obj != null)
            {
                enable = obj.ToString().ToLowerInvariant().Equals("enabled");
            }
            return enable;
        }

        /// <summary>
        /// True when the scan file exists and its counters object holds a non-empty value for at
        /// least one of the three scan keys. The file is opened and parsed once per key.
        /// </summary>
        private bool IsPrivacyScan()
        {
            bool isScan = false;
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.PrivacyScanFile);
            if (File.Exists(filePath))
            {
                string breachedScore = this.Readjson(filePath, "breachedAccountsScan")?.ToString();
                string trackerScore = this.Readjson(filePath, "websiteTrackersScan")?.ToString();
                string passwordScore = this.Readjson(filePath, "nonPrivatePasswordsScan")?.ToString();
                if (!string.IsNullOrEmpty(breachedScore) || !string.IsNullOrEmpty(trackerScore) || !string.IsNullOrEmpty(passwordScore))
                { 
                    isScan = true;
                }
            }
            return isScan;
        }

        /// <summary>
        /// Parses the whole file and returns counters[key] as text, or null when the counters
        /// object or the key is absent. A top-level JSON value that is not an object makes the cast
        /// throw.
        /// </summary>
        private string Readjson(string filename, string key)
        {
            using (StreamReader r = File.OpenText(filename))
            using (JsonTextReader reader = new JsonTextReader(r))
            {
                string result = null;
                JObject o = (JObject)JToken.ReadFrom(reader);
                if (o != null && o.SelectToken("counters") != null)
                {
                    result = o["counters"][key]?.ToString();
                }

                return result;
            }
        }

        /// <summary>
        /// Each of these three helpers checks a single counter, and a missing file counts as not
        /// scanned.
        /// </summary>
        private bool IsPrivacyBreachScan()
        {
            bool isScan = false;
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.PrivacyScanFile);
            if (File.Exists(filePath))
            {
                string breachedScore = this.Readjson(filePath, "breachedAccountsScan")?.ToString();
                if (!string.IsNullOrEmpty(breachedScore))
                {
                    isScan = true;
                }
            }
            return isScan;
        }

        private bool IsPrivacyTrackerScan()
        {
            bool isScan = false;
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.PrivacyScanFile);
            if (File.Exists(filePath))
            {
                string trackerScore = this.Readjson(filePath, "websiteTrackersScan")?.ToString();
                if (!string.IsNullOrEmpty(trackerScore))
                {
                    isScan = true;
                }
            }
            return isScan;
        }

        private bool IsPrivacyPasswordScan()
        {
            bool isScan = false;
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.PrivacyScanFile);
            if (File.Exists(filePath))
            {
                string passwordScore = this.Readjson(filePath, "nonPrivatePasswordsScan")?.ToString();
                if (!string.IsNullOrEmpty(passwordScore))
                {
                    isScan = true;
                }
            }
            return isScan;
        }
    }
}
