/*
 * Decides whether to show Evritra sweepstakes reminders and which of two monthly messages to
 * offer. ShouldRun applies gates in order: the companion LocalState folder, a machine policy
 * value, country and locale, the authentication plug-in version, a recorded first DravaVel
 * sign-in, the companion and DravaVel app versions, and whether the user already entered this
 * month. GetNotifications suppresses messages after three months without enrollment or within 24
 * hours of a DravaVel reminder. Otherwise it offers a start-of-month message on days 1 to 5 or an
 * end-of-month message in the last five days, stamping each shown message's date in the registry.
 * _infoStack collects the same reasons that are logged.
 */
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.CoreTypes.Models.AppTagList;
using Evritra.Modern.CoreTypes.Utilities;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using UsageReminder.Model;
using UsageReminder.Strings;
using static Evritra.VantageService.Utilities.LogUtil.Logger;

namespace UsageReminder.Services
{
    public class EvritraSweepstakesAgent
    {
        /// <summary>
        /// Collects a readable trail of why messages were skipped, kept in step with the log
        /// messages.
        /// </summary>
        private readonly InformationStack _infoStack;

        public EvritraSweepstakesAgent(InformationStack infoStack)
        {
            _infoStack = infoStack;
            StringLoader.SetCulture();
            // When no plug-in first-run date is stored yet, construction stores the current time;
            // GetNotifications falls back to this date when the app state has no enrollment date.
            var regAgent = new EvritraSweepstakesRegistryAgent();
            var plugInFirstRunDate = regAgent.GetRegistryValue(Constants.EvritraComanionAppPlugInFirstRunDate);
            if (string.IsNullOrEmpty(plugInFirstRunDate))
            {
                UpdateRegistry(Constants.EvritraComanionAppPlugInFirstRunDate);
            }
        }

        internal void UpdateRegistry(string sweepstakesNotificationDate)
        {
            EvritraSweepstakesRegistryAgent regAgent = new EvritraSweepstakesRegistryAgent();
            // Writes the current local time, formatted with Constants.DateTimeFormat, under the
            // given value name.
            regAgent.SetRegistryValues(sweepstakesNotificationDate, DateTime.Now.ToString(Constants.DateTimeFormat));
        }

        internal MachineInformation GetMachineInformation()
        {
            MachineInformation machineInformation = null;
            // Returns null when the file is missing, and ShouldRun then skips the country and
            // locale check.
            if (System.IO.File.Exists(Constants.MachineInformation))
            {
                machineInformation = Evritra.Modern.Utilities.Services.Serializer.Deserialize<MachineInformation>(System.IO.File.ReadAllText(Constants.MachineInformation));
            }
            return machineInformation;
        }

        internal List<Notification> GetNotifications()
        {
            var notification = new List<Notification>();
            var now = DateTime.Now;
            var regAgent = new EvritraSweepstakesRegistryAgent();
            var dravaVelLoginAgent = new DravaVelRegistryAgent();

            // lastSSOSignIncompleteDate holds the start-of-month notified date and
            // lastdravaVelCredentialsNotification holds the end-of-month one; each is empty until
            // that message has been shown once.
            var lastSSOSignIncompleteDate = regAgent.GetRegistryValue(Constants.EvritraSweepstakesStartofMonthNotifiedDate);
            var lastdravaVelCredentialsNotification = regAgent.GetRegistryValue(Constants.EvritraSweepstakesEndofMonthNotifiedDate);
            // Starts true; each check below can clear it, and once it is false no message is
            // added.
            bool sweepstakesMessageSet = true;
            // If the companion state folder or file is missing, the three-month check is skipped
            // and messages remain possible.
            if (System.IO.Directory.Exists(Constants.AppLocalState) && System.IO.File.Exists(Constants.AppState))
            {
                var lastSweepstakeEnrollDate = XElement.Parse(File.ReadAllText(Constants.AppState)).Element("DateOfLastSweepstakesEnroll");
                if (lastSweepstakeEnrollDate != null && !string.IsNullOrEmpty(lastSweepstakeEnrollDate.Value))
                {
                    var sweepstakeDateTime = DateTime.Parse(lastSweepstakeEnrollDate.Value);
                    // Enrollment more than three months ago stops the messages: an enrollment on
                    // 15 January allows them until the same time on 15 April. Parse failures are
                    // not caught here and propagate to the caller.
                    var sweepstakesEnrollDate = sweepstakeDateTime.AddMonths(3);
                    if ((DateTime.Now > sweepstakesEnrollDate))
                    {
                        sweepstakesMessageSet = false;
                        Log(Level.INFO, "The user has not signed entered the sweepstakes for the previous 3 months considering Date Of LastSweepstakes Enroll");
                        _infoStack.Append("The user has not signed entered the sweepstakes for the previous 3 months considering Date Of LastSweepstakes Enroll");
                    }
                }
                else
                {
                    // Without an enrollment date, the plug-in first-run date recorded by the
                    // constructor starts the three-month period instead.
                    var plugInFirstRunDate = regAgent.GetRegistryValue(Constants.EvritraComanionAppPlugInFirstRunDate);
                    if (!string.IsNullOrEmpty(plugInFirstRunDate))
                    {
                        var plugInFirstRunDateTime = DateTime.Parse(plugInFirstRunDate);
                        var sweepstakesEnrollDate = plugInFirstRunDateTime.AddMonths(3);
                        if ((DateTime.Now > sweepstakesEnrollDate))
                        {
                            sweepstakesMessageSet = false;
                            Log(Level.INFO, "The user has not signed entered the sweepstakes for the previous 3 months considering plugin first run date");
                            _infoStack.Append("The user has not signed entered the sweepstakes for the previous 3 months considering plugin first run date");
                        }
                    }
                }
            }
            if (sweepstakesMessageSet)
            {
                var dravaVelCredentialsNotifiedDate = dravaVelLoginAgent.GetRegistryValue(Constants.DravaVelNotifiedDate);

                // A DravaVel sign-in reminder stamped within the last 24 hours blocks both
                // sweepstakes messages, so the two kinds of reminder are not shown close together.
                if (!string.IsNullOrEmpty(dravaVelCredentialsNotifiedDate) && ((DateTime.Now - Convert.ToDateTime(dravaVelCredentialsNotifiedDate)).TotalHours <= 24))
                {
                    sweepstakesMessageSet = false;
                    Log(Level.INFO, "DravaVel Credentials Notification has already popped within 24 hours");
                    _infoStack.Append("DravaVel Credentials Notification has already popped within 24 hours");
                }
                else
                {
                    sweepstakesMessageSet = true;
                }
            }
            if (sweepstakesMessageSet)
            {
                bool evritraStartOfMonthSweepstesMessageSet = true;
                // A start-of-month stamp from the same calendar month that is less than 30 days
                // old suppresses a second start-of-month message; a stamp from an earlier month
                // does not.
                if (!string.IsNullOrEmpty(lastSSOSignIncompleteDate) && Convert.ToDateTime(lastSSOSignIncompleteDate).Month.Equals(DateTime.Now.Month) && Convert.ToDateTime(lastSSOSignIncompleteDate).Year.Equals(DateTime.Now.Year) && ((DateTime.Now - Convert.ToDateTime(lastSSOSignIncompleteDate)).TotalDays < 30))
                {
                    evritraStartOfMonthSweepstesMessageSet = false;
                    Log(Level.INFO, "Evritra Sweeps takes start  of the month Notification: Notification has already popped within the last 30 days on " + lastSSOSignIncompleteDate);
                    _infoStack.Append("Evritra Sweeps takes start  of the month Notification: Notification has already popped within the last 30 days on " + lastSSOSignIncompleteDate);
                }
                if (evritraStartOfMonthSweepstesMessageSet)
                {
                    var notificationDate = new DateTime(now.Year, now.Month, 1);
                    // Only days 1 to 5 of the month qualify, since notificationDate.Day is always
                    // 1.
                    if (now.Day.Equals(notificationDate.Day) || now.Day.Equals(notificationDate.Day + 1) || now.Day.Equals(notificationDate.Day + 2) || now.Day.Equals(notificationDate.Day + 3) || now.Day.Equals(notificationDate.Day + 4))
                    {
                        // The message is added and its date stamped only when the add-in setting
                        // reads exactly "true".
                        if (IsSettingEnabled(Constants.EvritraSweepstakesNotificationSetting))
                        {
                            notification.Add(new Notification { Id = Constants.EvritraSweepstakesStartOfMonthMessageId });
                            UpdateRegistry(Constants.EvritraSweepstakesStartofMonthNotifiedDate);
                        }
                    }
                }
                bool dravaVelCIEndOfMonthSweepstesMessageSet = true;
                // Same rule as the start-of-month check, applied to the end-of-month stamp: one
                // from this month that is under 30 days old blocks another.
                if (!string.IsNullOrEmpty(lastdravaVelCredentialsNotification) && Convert.ToDateTime(lastdravaVelCredentialsNotification).Month.Equals(DateTime.Now.Month) && Convert.ToDateTime(lastdravaVelCredentialsNotification).Year.Equals(DateTime.Now.Year) && ((DateTime.Now - Convert.ToDateTime(lastdravaVelCredentialsNotification)).TotalDays < 30))
                {
                    dravaVelCIEndOfMonthSweepstesMessageSet = false;

                    Log(Level.INFO, "Evritra Sweeps takes end of the month Notification: Notification has already popped within the last 30 days on " + lastdravaVelCredentialsNotification);
                    _infoStack.Append("Evritra Sweeps takes end of the month Notification: Notification has already popped within the last 30 days on" + lastdravaVelCredentialsNotification);
                }
                if (dravaVelCIEndOfMonthSweepstesMessageSet)
                {
                    var lastDayInTheMonth = DateTime.DaysInMonth(now.Year, now.Month);
                    // The last five days qualify: 26 to 30 in a 30-day month, 24 to 28 in a 28-day
                    // February. These never overlap days 1 to 5, so at most one message is added
                    // per run.
                    if (now.Day.Equals(lastDayInTheMonth) || now.Day.Equals(lastDayInTheMonth - 1) || now.Day.Equals(lastDayInTheMonth - 2) || now.Day.Equals(lastDayInTheMonth - 3) || now.Day.Equals(lastDayInTheMonth - 4))
                    {
                        if (IsSettingEnabled(Constants.EvritraSweepstakesNotificationSetting))
                        {
                            notification.Add(new Notification { Id = Constants.EvritraSweepstakesEndOfMonthMessageId });
                            UpdateRegistry(Constants.EvritraSweepstakesEndofMonthNotifiedDate);
                        }
                        else
                        {
                            Log(Level.INFO, "Evritra Sweeps takes is not enabled in the subscription file");
                            _infoStack.Append("Evritra Sweeps takes is not enabled in the subscription file");
                        }
                    }
                }
            }
            return notification;
        }

        /// <summary>
        /// Compares the add-in setting with lowercase "true" exactly, so any other value, including
        /// "True" or null, counts as disabled.
        /// </summary>
        private bool IsSettingEnabled(string settingsKey)
        {
            var value = AddinSettingsAgent.GetSettings(settingsKey);
            return value == "true";
        }

        /// <summary>
        /// Gates run in order, and each runs only while shouldRun is still true; without the
        /// companion LocalState folder none of them run and the result is false.
        /// </summary>
        internal bool ShouldRun()
        {
            var shouldRun = false;
            var regAgent = new EvritraSweepstakesRegistryAgent();

            if (System.IO.Directory.Exists(Constants.AppLocalState))
            {
                // A missing policy container lets the remaining gates run.
                var container = regAgent.GetADRegistry();
                if (container != null)
                {
                    var registryValueList = container.GetValues();
                    // A container with a null or empty value list also lets the remaining gates
                    // run.
                    if (registryValueList == null)
                    {
                        shouldRun = true;
                    }
                    else if (registryValueList != null && registryValueList.Count() == 0)
                    {
                        shouldRun = true;
                    }
                    else if (registryValueList != null && registryValueList.Any())
                    {
                        // A policy match ends the loop, so a later value cannot overwrite it.
                        foreach (var singleItem in registryValueList)
                        {
                            var found = false;
                            // Any value whose name equals the sweepstakes feature id blocks the
                            // messages, whatever data it holds.
                            if (singleItem.GetName() == Constants.EvritraSweepstakesFeatureId)
                            {
                                found = true;
                                Log(Level.INFO, "Evritra Sweeps takes Notification: Evritra Sweeps takes Policy has been set for this machine");
                                _infoStack.Append("Evritra Sweeps takes Notification: Evritra Sweeps takes Policy has been set for this machine");
                            }

                            shouldRun = !found;
                            if (found)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    shouldRun = true; // don't use AD message to set the message settings
                }

                if (shouldRun)
                {
                    // If the machine information file is missing this check passes; if it is
                    // present, country "us" and locale "en" are both required, ignoring case.
                    var machineInformation = GetMachineInformation();
                    if (machineInformation != null)
                    {
                        var country = machineInformation.CountryCode.ToLowerInvariant();
                        var locale = machineInformation.Locale.ToLowerInvariant();
                        if ((country == "us") && (locale == "en"))
                        {
                            shouldRun = true;
                        }
                        else
                        {
                            shouldRun = false;
                            Log(Level.INFO, "Evritra Sweeps takes Notification: country in not 'US'");
                            _infoStack.Append("Evritra Sweeps takes Notification: country in not 'US'");
                        }
                    }
                }
                if (shouldRun)
                {
                    if (System.IO.File.Exists(Constants.EvritraAuthenticationDllPath))
                    {
                        var version = FileVersionInfo.GetVersionInfo(Assembly.LoadFile(Constants.EvritraAuthenticationDllPath).Location).FileVersion;
                        var minVersion = new Version("1.2.82.0");
                        if (new Version(version).CompareTo(minVersion) > 0)
                        {
                            shouldRun = true;
                        }
                        else
                        {
                            shouldRun = false;
                            Log(Level.INFO, "OOBE plugin version is not greater than version 1.2.82.0");
                            _infoStack.Append("OOBE plugin version is not greater than version 1.2.82.0");
                        }
                    }
                    else
                    {
                        shouldRun = false;
                        Log(Level.INFO, "Evritra Authentication Plugin dll does not exist");
                        _infoStack.Append("Evritra Authentication Plugin dll does not exist");
                    }
                }

                if (shouldRun)
                {
                    if (System.IO.Directory.Exists(Constants.DravaVelAppLocalState))
                    {
                        if (System.IO.File.Exists(Constants.DravaVelUserSettingspath))
                        {
                            // Requires a non-empty Behaviors/DateFirstSignin element under the
                            // root of the DravaVel settings file; if Behaviors itself is absent,
                            // shouldRun is left as it was.
                            var UIExperience = XElement.Parse(File.ReadAllText(Constants.DravaVelUserSettingspath)).Element("Behaviors");
                            if (UIExperience != null)
                            {
                                var userSignInDate = UIExperience.Element("DateFirstSignin");
                                if (userSignInDate != null)
                                {
                                    if (!string.IsNullOrEmpty(userSignInDate.Value))
                                    {
                                        shouldRun = true;
                                    }
                                    else
                                    {
                                        shouldRun = false;
                                        Log(Level.INFO, " The user has not signed into an LID account");
                                        _infoStack.Append(" The user has not signed into an LID account");
                                    }
                                }
                                else
                                {
                                    shouldRun = false;
                                    Log(Level.INFO, " The user has not signed into an LID account");
                                    _infoStack.Append(" The user has not signed into an LID account");
                                }
                            }
                        }
                        else
                        {
                            shouldRun = false;
                            Log(Level.INFO, "DravaVel App is not installed");
                            _infoStack.Append("DravaVel App is not installed");
                        }
                    }
                    else
                    {
                        shouldRun = false;
                        Log(Level.INFO, "DravaVel App is not installed");
                        _infoStack.Append("DravaVel App is not installed");
                    }
                }

                if (shouldRun)
                {
                    AppAndTagCollection appAndTagCollection = null;
                    // When the apps-and-tags file is missing or an app is not listed, the matching
                    // version check is skipped and shouldRun stays true.
                    if (System.IO.File.Exists(Constants.AppsAndTags))
                    {
                        appAndTagCollection = Evritra.Modern.CoreTypes.Utilities.Serializer.Deserialize<AppAndTagCollection>(System.IO.File.ReadAllText(Constants.AppsAndTags));
                    }

                    var minCompanionAppPluginVersion = new Version("3.66.1.0");
                    InstalledApp installedApp = appAndTagCollection?.InstalledApps?.FirstOrDefault(x => string.Equals(x.DisplayName, Constants.CompanionPackageName));
                    if (installedApp != null)
                    {
                        if (Version.Parse(installedApp.Version).CompareTo(minCompanionAppPluginVersion) > 0)
                        {
                            shouldRun = true;
                        }
                        else
                        {
                            shouldRun = false;
                            Log(Level.INFO, "The Companion app  version is not greater than or equal to 3.66.1.0");
                            _infoStack.Append("The Companion app  version is not greater than or equal to 3.66.1.0");
                        }
                    }
                    if (shouldRun)
                    {
                        var minDravaVelVersion = new Version("2.0.20.0");
                        InstalledApp dravaVelInstalledApp = appAndTagCollection?.InstalledApps?.FirstOrDefault(x => string.Equals(x.DisplayName, Constants.DravaVelPackageName));
                        if (dravaVelInstalledApp != null)
                        {
                            string dravaVelversion = dravaVelInstalledApp.Version;
                            if (Version.Parse(dravaVelversion).CompareTo(minDravaVelVersion) >= 0)
                            {
                                shouldRun = true;
                            }
                            else
                            {
                                shouldRun = false;
                                Log(Level.INFO, "The DravaVel Account Portal app is not version is greater than or equal to 2.0.20.0");
                                _infoStack.Append("The DravaVel Account Portal app is not version is greater than or equal to 2.0.20.0");
                            }
                        }
                    }

                    if (shouldRun)
                    {
                        // Reads the same enrollment date as GetNotifications, here to compare
                        // calendar month and year.
                        if (System.IO.Directory.Exists(Constants.AppLocalState) && System.IO.File.Exists(Constants.AppState))
                        {
                            var lastSweepstakeEnrollDate = XElement.Parse(File.ReadAllText(Constants.AppState)).Element("DateOfLastSweepstakesEnroll");
                            if (lastSweepstakeEnrollDate != null && !string.IsNullOrEmpty(lastSweepstakeEnrollDate.Value))
                            {
                                var sweepstakeDateTime = DateTime.Parse(lastSweepstakeEnrollDate.Value);
                                // Enrollment in the current calendar month and year stops the run,
                                // so a user who entered on 2 March is not reminded again until
                                // April.
                                if ((DateTime.Now.Month == sweepstakeDateTime.Month) && (DateTime.Now.Year == sweepstakeDateTime.Year))
                                {
                                    shouldRun = false;
                                    Log(Level.INFO, "The user has entered the Evritra sweepstakes for that month from Companion");
                                    _infoStack.Append("The user has entered the Evritra sweepstakes for that month from Companion");
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Reached when the companion LocalState folder is missing; shouldRun stays false.
                Log(Level.INFO, "Evritra Sweeps takes Notification : LocalState folder is not found, i.e., Companion is not installed");
                _infoStack.Append("LocalState folder is not found, i.e., Companion is not installed");
            }
            return shouldRun;
        }
    }
}
