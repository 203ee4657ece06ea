using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using UsageReminder.Model;
using UsageReminder.Strings;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.CoreTypes.Models.AppTagList;
using Evritra.Modern.CoreTypes.Utilities;
using System.Linq;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace UsageReminder.Services
{
    public class DravaVelAgent
    {
        private readonly InformationStack _infoStack;

        public DravaVelAgent(InformationStack infoStack)
        {
            _infoStack = infoStack;
            StringLoader.SetCulture();
        }

        /// <summary>
        /// The argument names the registry value to write, not a date; the value stored is the
        /// current local time in Constants.DateTimeFormat.
        /// </summary>
        internal void UpdateRegistry(string dravaVelNotificationDate)
        {
            DravaVelRegistryAgent registryAgent = new DravaVelRegistryAgent();
            registryAgent.SetRegistryValues(dravaVelNotificationDate, DateTime.Now.ToString(Constants.DateTimeFormat));
        }

        /// <summary>
        /// message starts as an empty Notification and is only replaced by another new one, so the
        /// method never returns null; a blocked call yields one without the DravaVel message ID.
        /// </summary>
        internal Notification GetNotifications()
        {
            Notification message = new Notification();
            DravaVelRegistryAgent registryAgent = new DravaVelRegistryAgent();
            bool isShowMessage = true;
            if (isShowMessage == true)
            {
                registryAgent.GetRegistry();
                // The cutoff is AddMonths(3) from the first-notified date, e.g. first shown on the
                // 10th of one month means no reminder after the 10th three months later. The
                // stored text is read back with DateTime.Parse using the current culture.
                string FirstTimeMessageDateString = registryAgent.GetRegistryValue(Constants.DravaVelFirstTimeNotifiedDate);
                if (!string.IsNullOrEmpty(FirstTimeMessageDateString))
                {
                    DateTime LastTimeMessageDate = DateTime.Parse(FirstTimeMessageDateString);

                    DateTime LastTimeMessageDatePlusFiveDays = LastTimeMessageDate.AddMonths(3);

                    if (DateTime.Now > LastTimeMessageDatePlusFiveDays)
                    {
                        isShowMessage = false;
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "The user has not signed into an LID account after 3 months");
                        _infoStack.Append("The user has not signed into an LID account after 3 months");
                    }
                }
            }

            if (isShowMessage == true)
            {
                registryAgent.GetRegistry();
                string MessageDateString = registryAgent.GetRegistryValue(Constants.DravaVelNotifiedDate);
                // With no notified date yet, the gap and monthly checks are skipped and this stage
                // passes.
                if (!string.IsNullOrEmpty(MessageDateString))
                {
                    // span.Days counts whole days, so 6 days 23 hours gives 6 and blocks, while 7
                    // days passes.
                    TimeSpan span = DateTime.Now - Convert.ToDateTime(MessageDateString);
                    if (span.Days >= 7)
                    {
                        // When the last notification fell in another calendar month or year, the
                        // count is reset to "0" before it is read, e.g. last shown on the 28th and
                        // now the 6th of the next month.
                        if (!DateTime.Now.Month.Equals(Convert.ToDateTime(MessageDateString).Month) || !DateTime.Now.Year.Equals(Convert.ToDateTime(MessageDateString).Year))
                        {
                            registryAgent.SetRegistryValues(Constants.DravaVelNotificationCount, "0");
                        }

                        // A missing or non-numeric count reads as 0, and counts 0 to 2 allow the
                        // notification.
                        short cout = 0;
                        string coutstr = registryAgent.GetRegistryValue(Constants.DravaVelNotificationCount);
                        if (!string.IsNullOrEmpty(coutstr))
                        {
                            short.TryParse(coutstr, out cout);
                        }

                        if (cout < 3)
                        {
                            isShowMessage = true;
                        }
                        else
                        {
                            isShowMessage = false;
                            LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "Notification has already appeared 3 times in this month");
                            _infoStack.Append("Notification has already appeared 3 times in this month");
                        }
                    }
                    else
                    {
                        isShowMessage = false;
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "DravaVel Notification should appear for Every 7 days");
                        _infoStack.Append("DravaVel Notification should appear for Every 7 days");
                    }
                }
            }

            if (isShowMessage == true)
            {
                // The setting must be exactly "true"; otherwise message stays empty and no
                // registry value changes.
                if (IsSettingEnabled(Constants.DravaVelNotificationSetting))
                {
                    message = new Notification();
                    message.Id = Constants.DravaVelMessageId;

                    // Writing the notified date first makes the next call's seven-day gap run from
                    // now.
                    UpdateRegistry(Constants.DravaVelNotifiedDate);

                    registryAgent.GetRegistry();
                    string coutstr = registryAgent.GetRegistryValue(Constants.DravaVelNotificationCount);
                    short cout = 0;
                    // An empty count is taken as the first notification, so this is where the
                    // start of the three-month window is stamped; the monthly reset writes "0",
                    // not an empty value.
                    if (!string.IsNullOrEmpty(coutstr))
                    {
                        short.TryParse(coutstr, out cout);
                    }
                    else
                    {
                        UpdateRegistry(Constants.DravaVelFirstTimeNotifiedDate);
                    }

                    // For example, a stored "2" becomes "3", after which the cap blocks until the
                    // monthly reset.
                    registryAgent.SetRegistryValues(Constants.DravaVelNotificationCount, (cout + 1).ToString());
                }
            }

            return message;
        }

        private bool IsSettingEnabled(string settingsKey)
        {
            if (AddinSettingsAgent.GetSettings(settingsKey) == "true")
            {
                return true;
            }
            return false;
        }

        internal bool ShouldRun()
        {
            bool isEligible = false;

            EvritraSweepstakesRegistryAgent _EvritraSweepstakesRegistryAgent = new EvritraSweepstakesRegistryAgent();
            if (File.Exists(Constants.EvritraAuthenticationDllPath))
            {
                // The version comes from the file's version resource, read through the location of
                // the loaded assembly.
                FileVersionInfo fi = FileVersionInfo.GetVersionInfo(Assembly.LoadFile(Constants.EvritraAuthenticationDllPath).Location);

                string pluginCurrentVersion = fi.FileVersion;
                Version versionlimited = new Version("1.2.82.0");
                if (new Version(pluginCurrentVersion).CompareTo(versionlimited) > 0)
                {
                    isEligible = true;
                }
                else
                {
                    isEligible = false;
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "OOBE plugin version is not greater than version 1.2.82.0");
                    _infoStack.Append("OOBE plugin version is not greater than version 1.2.82.0");
                }
            }
            else
            {
                isEligible = false;
                LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "Evritra Authentication Plugin dll does not exist");
                _infoStack.Append("Evritra Authentication Plugin dll does not exist");
            }

            if (isEligible == true)
            {
                if (Directory.Exists(Constants.DravaVelAppLocalState))
                {
                    // Check whether the DravaVel App has signed in or not.
                    if (File.Exists(Constants.DravaVelUserSettingspath))
                    {
                        // A missing settings file or Behaviors element leaves isEligible true;
                        // only a non-empty DateFirstSignin element turns it false.
                        XElement BehaviorsNode = XElement.Parse(File.ReadAllText(Constants.DravaVelUserSettingspath)).Element("Behaviors");
                        if (BehaviorsNode != null)
                        {
                            XElement dateFirstSigninNode = BehaviorsNode.Element("DateFirstSignin");
                            if (dateFirstSigninNode != null && !string.IsNullOrEmpty(dateFirstSigninNode.Value))
                            {
                                isEligible = false;
                                LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "The user has signed into an LID account");
                                _infoStack.Append("The user has signed into an LID account");
                            }
                            else
                            {
                                isEligible = true;
                            }
                        }
                    }
                }
                else
                {
                    isEligible = false;
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "The dravaVel App is not installed");
                    _infoStack.Append("The dravaVel App is not installed");
                }
            }

            if (isEligible == true)
            {
                AppAndTagCollection appAndTagCollection = null;
                if (File.Exists(Constants.AppsAndTags))
                {
                    appAndTagCollection = Serializer.Deserialize<AppAndTagCollection>(File.ReadAllText(Constants.AppsAndTags));
                }
                // If the ID app is not listed in AppsAndTags, the version check is skipped and
                // eligibility is kept. An entry with a null DisplayName is passed over.
                InstalledApp winDravaVelApp = appAndTagCollection?.InstalledApps?.FirstOrDefault(x => string.Equals(x.DisplayName, Constants.DravaVelPackageName));

                if (winDravaVelApp != null)
                {
                    string evritraAppVersion = winDravaVelApp.Version;

                    Version versionlimited = new Version("2.0.20.0");
                    if (Version.Parse(evritraAppVersion).CompareTo(versionlimited) >= 0)
                    {
                        isEligible = true;
                    }
                    else
                    {
                        isEligible = false;
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "The DravaVel Account Portal app is version is not greater than or equal to 2.0.20.0");
                        _infoStack.Append("The DravaVel Account Portal app is version is not greater than or equal to 2.0.20.0");
                    }
                }
            }

            if (isEligible == true)
            {
                MachineInformation machineInformation = GetMachineInformation();
                if (machineInformation != null)
                {
                    // Only a "cn" country code, in any case, blocks; a missing machine information
                    // file leaves eligibility as it was.
                    if (machineInformation.CountryCode.ToLowerInvariant() == "cn")
                    {
                        isEligible = false;
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "DravaVel  Notification: country in 'CN'");
                        _infoStack.Append("DravaVel  Notification: country in 'CN'");
                    }
                }
            }

            return isEligible;
        }

        /// <summary>
        /// Returns null when the file is absent, which ShouldRun treats as passing the country
        /// check.
        /// </summary>
        internal MachineInformation GetMachineInformation()
        {
            MachineInformation machineInformation = null;
            if (File.Exists(Constants.MachineInformation))
            {
                machineInformation = Evritra.Modern.Utilities.Services.Serializer.Deserialize<MachineInformation>(File.ReadAllText(Constants.MachineInformation));
            }
            return machineInformation;
        }
    }
}
