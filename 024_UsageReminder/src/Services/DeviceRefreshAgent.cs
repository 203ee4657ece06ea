/*
 * Decides whether a one-time device refresh notification applies and supplies the data it needs.
 * ShouldRun applies gates in order, each only while the earlier ones passed. The companion
 * LocalState folder must exist, no device refresh policy value may be set, and the notified flag
 * must not be "true". When a machine information file exists, its locale and country must also be
 * en and us. GetDeviceRefreshAge returns the preload date from AppsAndTags only when the add-in
 * setting enables the feature. IsSystemOlderThanThreshold turns a date into an age in months, and
 * NotifyRegistry writes the flag that makes later ShouldRun calls return false.
 */
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.CoreTypes.Models.AppTagList;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.IO;
using System.Linq;
using UsageReminder.Model;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace UsageReminder.Services
{
    public class DeviceRefreshAgent
    {
        private readonly InformationStack _infoStack;

        public DeviceRefreshAgent(InformationStack infostack) => _infoStack = infostack;

        /// <summary>
        /// Returns null both when the setting is off and when no preload date is found; only the
        /// second case is logged.
        /// </summary>
        internal string GetDeviceRefreshAge()
        {
            if (IsNotificationEnabled())
            {
                string age = GetAgeFromAppsAndTags();
                if (!string.IsNullOrEmpty(age))
                {
                    return age;
                }
                LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "Device Refresh: PreloadDate is not present in AppsAndTags.xml");
                _infoStack.Append("PreloadDate is not present in AppsAndTags.xml");
            }
            return null;
        }

        /// <summary>
        /// The first tag whose key equals the preload date key exactly wins; string.Empty is
        /// returned when nothing matches or the file is absent.
        /// </summary>
        private string GetAgeFromAppsAndTags()
        {
            var appAndTagCollection = ReadAppAndTagFromDisk();
            if (appAndTagCollection != null)
            {
                foreach (var tag in appAndTagCollection.Tags)
                {
                    if (tag.Key == Constants.DeviceRefreshPreloadDate)
                    {
                        return tag.Value;
                    }
                }
            }
            else
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "Device Refresh: AppsAndTags.xml file doesn't exist");
                _infoStack.Append("AppsAndTags.xml file doesn't exist");
            }
            return string.Empty;
        }

        internal bool IsSystemOlderThanThreshold(DateTime expDate)
        {
            // The age is whole years, truncated, times 12, so it is always a multiple of 12: 700
            // days is 1.9 years, giving 12 months, and 364 days gives 0.
            int age = ((int)((DateTime.Now - expDate).TotalDays / 365.0)) * 12;
            if (age >= Constants.DeviceRefreshAge)
            {
                return true;
            }
            _infoStack.Append($"The system with age {age} months is not older than the threshold {Constants.DeviceRefreshAge} moths");
            return false;
        }

        internal void NotifyRegistry()
        {
            var deviceRefreshRegistryAgent = new DeviceRefreshRegistryAgent();
            deviceRefreshRegistryAgent.SetRegistryValues(Constants.IsDeviceRefreshNotified, "true");
        }

        private AppAndTagCollection ReadAppAndTagFromDisk()
        {
            AppAndTagCollection appAndTagCollection = null;
            if (File.Exists(Constants.AppsAndTags))
            {
                appAndTagCollection = Serializer.Deserialize<AppAndTagCollection>(File.ReadAllText(Constants.AppsAndTags));
            }
            return appAndTagCollection;
        }

        internal bool ShouldRun()
        {
            bool shouldRun = false;

            if (Directory.Exists(Constants.AppLocalState))
            {
                DeviceRefreshRegistryAgent deviceRefreshRegistryAgent = new DeviceRefreshRegistryAgent();
                if (deviceRefreshRegistryAgent.GetADRegistry() is IContainer registryContainer)
                {
                    var registryValues = registryContainer.GetValues(false);
                    // A null list counts as no policy. A non-null but empty list matches neither
                    // branch, so shouldRun stays false and every later gate is skipped.
                    if (registryValues == null)
                    {
                        shouldRun = true;
                    }

                    else if (registryValues != null && registryValues.Any())
                    {
                        // Each value re-sets shouldRun, so values named A then the device refresh
                        // ID give true after A and false after the match.
                        foreach (var registryValue in registryValues)
                        {
                            bool notify = false;
                            if (registryValue.GetName() == Constants.DeviceRefreshFeatureId)
                            {
                                notify = true;
                                LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "Device Refresh: Device Refresh Policy has been set for this machine");
                                _infoStack.Append("Device Refresh Policy has been set for this machine");
                            }
                            // A policy match ends the loop, so a later value cannot
                            // overwrite it.
                            shouldRun = !notify;
                            if (notify)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    shouldRun = true;
                }
            }
            else
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "Device Refresh: LocalState folder is not found, i.e., Companion is not installed");
                _infoStack.Append("LocalState folder is not found, i.e., Companion is not installed");
            }


            if (shouldRun)
            {
                // The flag blocks only when it is exactly "true", the value NotifyRegistry writes.
                DeviceRefreshRegistryAgent deviceRefreshRegistryAgent = new DeviceRefreshRegistryAgent();
                string value = deviceRefreshRegistryAgent.GetRegistryValue(Constants.IsDeviceRefreshNotified);
                if (!string.IsNullOrEmpty(value) && value == "true")
                {
                    shouldRun = false;
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "Device Refresh: Device Refresh Notification has already popped");
                    _infoStack.Append("Device Refresh Notification has already popped");
                }
            }

            if (shouldRun)
            {
                MachineInformation machineInformation = GetMachineInformation();
                // A missing machine information file leaves shouldRun true; otherwise the
                // lowercased values must equal "en" and "us" exactly, so a locale such as "en-gb"
                // is rejected.
                if (machineInformation != null)
                {
                    if (machineInformation.Locale.ToString().ToLowerInvariant() != "en" || machineInformation.CountryCode.ToString().ToLowerInvariant() != "us")
                    {
                        shouldRun = false;
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Always, "Device Refresh: The locale or country in machineInformation.xml is not English (en) and us");
                        _infoStack.Append("The locale in machineInformation.xml is not English (en) and us");
                    }
                }
            }
            return shouldRun;
        }

        private bool IsNotificationEnabled()
        {
            // The key resolves to "EvritraCompanionAppAddin.Notifications.DeviceRefresh.IsEnabled";
            // only the exact string "true" counts as enabled.
            if (AddinSettingsAgent.GetSettings(string.Format("EvritraCompanionAppAddin.Notifications.{0}.IsEnabled", "DeviceRefresh")) == "true")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when the file is absent, which ShouldRun treats as passing the locale
        /// check.
        /// </summary>
        internal MachineInformation GetMachineInformation()
        {
            MachineInformation machineInformation = null;
            if (File.Exists(Constants.MachineInformation))
            {
                machineInformation = Serializer.Deserialize<MachineInformation>(File.ReadAllText(Constants.MachineInformation));
            }
            return machineInformation;
        }

        /// <summary>
        /// Only the Id is set; no placeholder resources are supplied with this notification.
        /// </summary>
        internal Notification GetNotification()
        {
            Notification notification = new Notification
            {
                Id = Constants.DeviceRefreshMessageId
            };
            return notification;
        }
    }
}
