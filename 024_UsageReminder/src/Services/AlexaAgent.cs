/*
 * Decides whether one toast notification may be shown on this machine, and records each display.
 * It checks registry policy, display count, days since the last display, locale, country, machine
 * family, installed driver versions, OS version and BIOS version against add-in settings. There
 * are two chains of checks. In the first, CheckFamilyName fills _lstTargetedSystems from a JSON
 * systems setting; CheckCountryAndLanguage then narrows that list; CheckDrivers or
 * CheckSpecifyDrivers picks _targetSystemInfo from it, and CheckBios compares against that pick.
 * In the second, ShouldRun reads comma-separated settings and sets MachineName and
 * SupportMachineIndex, which CheckWhetherBIOSSupported and CheckDriversAndReturnNotifications then
 * use. The display count and last-display time written by GetNotifications and
 * CheckDriversAndReturnNotifications are what CheckFrequency and ShouldRun read back on later
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using UsageReminder.Model;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using System.IO;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using System.Text.RegularExpressions;
using UsageReminder.Utilities;

namespace UsageReminder.Services
{
    /// <summary>
    /// Holds state between calls, so one instance has to be used for a whole chain of checks: later
    /// checks read the fields that earlier checks set.
    /// </summary>
    public class AlexaAgent
    {
        /// <summary>
        /// Installed drivers read through WMI. CheckDrivers fills this list only when it is null or
        /// empty, so later calls reuse it. CheckDriversAndReturnNotifications always replaces it
        /// with a fresh query.
        /// </summary>
        List<DeviceDriver> lstInstalledDeviceDriver;
        /// <summary>
        /// Candidate systems. CheckFamilyName fills this list, CheckCountryAndLanguage removes
        /// entries from it, and both CheckDrivers and CheckSpecifyDrivers iterate it; it stays null
        /// until CheckFamilyName finds a settings collection.
        /// </summary>
        List<SystemInfo> _lstTargetedSystems;
        SystemInfo _localMachineInfo = new SystemInfo();
        /// <summary>
        /// Position of the machine's family in the targeted-systems list that ShouldRun reads; -1
        /// means no match has been recorded. CheckWhetherBIOSSupported uses this value to pick the
        /// BIOS entry at the same position.
        /// </summary>
        private int SupportMachineIndex = -1;
        /// <summary>
        /// Normalized family name: lower case, with every character other than a-z and 0-9 removed.
        /// CheckFamilyName or ShouldRun sets it, and CheckDriversAndReturnNotifications filters
        /// drivers against it.
        /// </summary>
        private string MachineName = string.Empty;
        /// <summary>
        /// System entry whose drivers passed the check. CheckBios needs it to be set and returns
        /// false while it is null.
        /// </summary>
        SystemInfo _targetSystemInfo;
        /// <summary>
        /// Receives a copy of most log messages, so the caller can report why a check failed.
        /// </summary>
        private readonly InformationStack _infoStack;
        private readonly AlexaRegistryAgent alexaRegistryAgent;
        public AlexaAgent(InformationStack infostack)
        {
            alexaRegistryAgent = new AlexaRegistryAgent();
            _infoStack = infostack;
        }

        /// <summary>
        /// Returns true when the registry key from GetADRegistry is absent or has no values. Any
        /// value under the key blocks the notification, and so does any exception.
        /// </summary>
        public bool CheckPolicy()
        {
            bool result = false;
            try
            {
                RegistryAgent rAgent = new RegistryAgent();
                var adRegistry = rAgent.GetADRegistry();
                // A null key means nothing is configured, so the absence of policy counts as
                // permission.
                if (adRegistry != null)
                {
                    var registryValues = adRegistry.GetValues(false);
                    if (registryValues == null || registryValues.Count() == 0)
                    {
                        result = true;
                    }
                }
                else
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                result = false;
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error, "AlexaAgent: CheckPolicy is failed for " + ex.Message);
                _infoStack.Append("AlexaAgent: CheckPolicy failed for " + ex.Message);

            }
            return result;
        }

        /// <summary>
        /// Allows a display only when the stored display count is below the configured frequency
        /// and at least the configured number of whole days have passed since the last display. A
        /// missing or empty frequency setting, or any parse error, returns false.
        /// </summary>
        public bool CheckFrequency()
        {
            bool result = true;
            try
            {
                string frequency = AddinSettingsAgent.GetSettings(Constants.AlexaMessageFrequency);
                if (!string.IsNullOrEmpty(frequency))
                {
                    try
                    {
                        // int.Parse throws on non-numeric text. The inner catch then turns that
                        // into false and logs the bad frequency value.
                        int messageFrequency = int.Parse(frequency);
                        string registryValue = alexaRegistryAgent.GetRegistryValue(Constants.AlexaRegistryKey);
                        // When no count is stored yet (first run), the count limit is not checked
                        // and result keeps its initial true.
                        if (!string.IsNullOrEmpty(registryValue))
                        {
                            // Example: with frequency 3, a stored count of "2" allows the display
                            // (2 < 3), while a stored count of "3" blocks it.
                            if ( int.Parse( registryValue ) < messageFrequency )
                            {
                                result = true;
                            }
                            else
                            {
                                result = false;
                                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "Alexa Notification: The Alexa message cannot be toasted becuase the message frequency " + frequency + " has already been reached");
                                _infoStack.Append("The Alexa message cannot be toasted becuase the message frequency " + frequency + " has already been reached");
                            }
                        }

                        var lastUsedDate = alexaRegistryAgent.GetRegistryValue(Constants.AlexaLastToastedDate);
                        // The day-gap rule applies only once a last-display time has been stored.
                        // It can only lower result to false, so both the count limit and the gap
                        // must pass.
                        if (!string.IsNullOrEmpty(lastUsedDate))
                        {
                            // The stored text comes from DateTime.Now.ToString() in
                            // GetNotifications, so writing and parsing both use the current
                            // culture's date format.
                            DateTime lastToastedDate = DateTime.Parse(lastUsedDate);

                            DateTime now = DateTime.Now;

                            var messageGapDaysStr = AddinSettingsAgent.GetSettings(Constants.AlexaToastMessageGapInDays);
                            int messageGapDays = 0;

                            // When a last-display time exists but the gap setting is missing or
                            // not an integer, the display is blocked rather than allowed.
                            if (!string.IsNullOrEmpty(messageGapDaysStr) && int.TryParse(messageGapDaysStr, out messageGapDays))
                            {
                                var difference = now - lastToastedDate;

                                // TimeSpan.Days counts whole days only. Example: with a gap of 3,
                                // a last display 2.9 days ago gives Days = 2, so the display is
                                // blocked; after 3.0 days, 3 < 3 is false and it passes.
                                if (difference.Days < messageGapDays)
                                {
                                    result = false;
                                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, string.Format("Alexa Notification: Alexa Toast cannot be shown becuase the gap between subsequent messages is not met the configured value ({0}). The last message shown date is {1}", messageGapDays, lastToastedDate.ToString()));
                                    _infoStack.Append(string.Format("Alexa Toast cannot be shown becuase the gap between subsequent messages is not met the configured value ({0}). The last message shown date is {1}", messageGapDays, lastToastedDate.ToString()));
                                }
                            }
                            else
                            {
                                result = false;
                                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "Alexa Notification: The Settings Key " + Constants.AlexaToastMessageGapInDays + " is not configured properly in Manifest file");
                                _infoStack.Append("The Settings Key " + Constants.AlexaToastMessageGapInDays + " is not configured properly in Manifest file");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        result = false;
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Error, "Alexa Notification: Error parsing message frequency " + frequency + ", exception message:" + ex.Message);
                        _infoStack.Append("Error parsing message frequency " + frequency);
                    }
                }
                else
                {
                    result = false;
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, string.Format("Alexa Notification: The message frequency is defined as null or empty, therefore the message is not toasted"));
                    _infoStack.Append(string.Format("The message frequency is defined as null or empty, therefore the message is not toasted"));
                }
            }
            catch (Exception ex)
            {
                result = false;
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error, "Alexa Notification: CheckFrequency Failed for " + ex.Message);
                _infoStack.Append("CheckFrequency failed for " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Normalizes either the supplied family name or the machine's family name, then keeps the
        /// JSON-configured systems whose normalized FamilyName contains it. Returns true when at
        /// least one system is kept. This method must run before CheckCountryAndLanguage,
        /// CheckDrivers and CheckSpecifyDrivers, because they iterate _lstTargetedSystems.
        /// </summary>
        public bool CheckFamilyName(string familyName = "") {
            bool result = false;
            string nameInXml;
            try
            {
                // An empty argument means the machine's own family name is used; a non-empty
                // argument overrides it.
                if (String.IsNullOrEmpty(familyName)) {
                    string machineFamilyName = MachineInfoChecker.Family;
                    if (!string.IsNullOrEmpty(machineFamilyName))
                    {
                        // Example: "Model 15-Z" becomes "model 15-z" and then "model15z"; spaces
                        // and punctuation are both removed by the regex.
                        string name = Regex.Replace(machineFamilyName.ToLowerInvariant(), "[^a-z0-9]", "", RegexOptions.IgnoreCase);
                        MachineName = name;
                    }
                    else
                    {
                        // This branch is reached only when familyName is empty, so MachineName
                        // becomes empty.
                        nameInXml = familyName;
                        MachineName = Regex.Replace(nameInXml.Replace(" ", "").ToLowerInvariant(), "[^a-z0-9]", "", RegexOptions.IgnoreCase);
                    }
                }
                else {
                    nameInXml = familyName;
                    MachineName = Regex.Replace(nameInXml.Replace(" ", "").ToLowerInvariant(), "[^a-z0-9]", "", RegexOptions.IgnoreCase);
                }

                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "AlexaAgent: CheckFamilyName MachineName = " + MachineName);
                _infoStack.Append("AlexaAgent: CheckFamilyName MachineName = " + MachineName);

                // read targetedSystems data from manifest file
                var targetSystemCollection = ReadTargetSytemsFromManifest();
                if (targetSystemCollection != null)
                {
                    // The match tests whether the system's normalized name contains MachineName,
                    // not whether it equals it. For example, "model15z" matches a setting of
                    // "Model 15-Z Gen 2" ("model15zgen2"). An empty MachineName matches every
                    // system, because every string contains the empty string.
                    _lstTargetedSystems = targetSystemCollection.Systems.Where(x => Regex.Replace(x.FamilyName.Replace(" ", "").ToLowerInvariant(), "[^a-z0-9]", "", RegexOptions.IgnoreCase).Contains(MachineName)).ToList();
                    if (_lstTargetedSystems != null && _lstTargetedSystems.Count() > 0)
                    {
                        result = true;
                    }
                }
                
            }
            catch (Exception ex)
            {
                result = false;
                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "AlexaAgent: CheckFamilyName Failed for " + ex.Message);
                _infoStack.Append("AlexaAgent: CheckFamilyName Failed for " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Removes every targeted system whose language list lacks the machine locale or whose
        /// country list lacks the machine country, and returns true if any system remains. The
        /// optional arguments replace the machine's locale and country. This method changes
        /// _lstTargetedSystems in place, so it affects what the driver checks see afterwards.
        /// </summary>
        public bool CheckCountryAndLanguage(string country="", string language="")
        {
            bool result = false;
            try
            {
                // An empty or null list means CheckFamilyName found no match or has not run yet.
                if (_lstTargetedSystems != null && _lstTargetedSystems.Count > 0)
                {
                    string locale = MachineInfoChecker.Locale;
                    if (!string.IsNullOrEmpty(locale))
                    {
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "AlexaAgent: Machine locale is " + locale);
                        _infoStack.Append("AlexaAgent: Machine locale is " + locale);

                        var localMachineLocale = locale.ToLowerInvariant();
                        if (!string.IsNullOrEmpty(language))
                        {
                            // The override is not lower-cased, but the comparisons below ignore
                            // case, so this makes no difference.
                            localMachineLocale = language;
                        }
                        
                        // The loop walks backwards so that RemoveAt(i) only shifts entries that
                        // have already been visited.
                        for (int i = _lstTargetedSystems.Count-1; i >= 0 ; i--)
                        {
                            var system = _lstTargetedSystems[i];
                            // Language entries are not trimmed, so a setting of "en-us, fr-fr"
                            // yields " fr-fr", which does not equal "fr-fr". An empty Languages
                            // string yields one empty entry, and that system is removed.
                            var languageList = system?.Languages?.Split(',').ToList();
                            if (languageList?.Count() > 0)
                            {
                                if (!languageList.Contains(localMachineLocale, StringComparer.OrdinalIgnoreCase))
                                {
                                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "AlexaAgent: The locale " + localMachineLocale + " isn't supported by machine type " + system.FamilyName);
                                    _infoStack.Append("AlexaAgent: The locale " + localMachineLocale + " isn't supported by machine type " + system.FamilyName);
                                    _lstTargetedSystems.RemoveAt(i);
                                    // Skips the country test for a system that has just been
                                    // removed, so RemoveAt(i) cannot run twice for the same index.
                                    continue;
                                }
                            }
                            else
                            {
                                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "AlexaAgent:  CheckCountryAndLanguage " + system.FamilyName +"'s supported languages is null");
                                _infoStack.Append("AlexaAgent:  CheckCountryAndLanguage " + system.FamilyName + "'s supported languages is null");
                            }


                            // The country argument is reassigned on the first pass, so the machine
                            // country is read at most once and reused for the remaining systems.
                            if (string.IsNullOrEmpty(country))
                            {
                                country = MachineInfoChecker.CountryCode.ToLowerInvariant();
                            }

                            List<string> countryList = system.Countrys?.Split(',').ToList();

                            // Unlike languages, country entries are trimmed, so "us, gb" matches
                            // "gb".
                            countryList = countryList.Select(x => x.Trim()).ToList();

                            if (countryList?.Count() > 0)
                            {
                                if (!countryList.Contains(country, StringComparer.OrdinalIgnoreCase))
                                {
                                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "Alexa Notification: The country " + country + " is not supported by the machine type " + system.FamilyName + "'s country list");
                                    _infoStack.Append("Alexa Notification: The country " + country + " is not supported by the machine type " + system.FamilyName + "'s country list");
                                    _lstTargetedSystems.RemoveAt(i);
                                }
                            }
                            else
                            {
                                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, string.Format("AlexaAgent: The supported countries is not specified in the manifest"));
                                _infoStack.Append(string.Format("AlexaAgent: The supported countries is not specified in the manifest"));
                            }
                        }

                        // The result depends only on whether any system survived both filters.
                        if(_lstTargetedSystems.Count > 0)
                        {
                            result = true;
                        }
                    }
                    else
                    {
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Error, string.Format("AlexaAgent: CheckCountryAndLanguage GetMachineInfor failed"));
                        _infoStack.Append(string.Format("AlexaAgent: CheckCountryAndLanguage GetMachineInfor failed"));
                    }
                }
                else
                {
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Error, "AlexaAgent: The " + MachineName + " is not defined in the manifest");
                    _infoStack.Append("AlexaAgent: The " + MachineName + " is not defined in the manifest");
                }
            }
            catch (Exception ex)
            {
                result = false;
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error, "AlexaAgent:  CheckCountryAndLanguage failed for " + ex.Message);
                _infoStack.Append("AlexaAgent: CheckCountryAndLanguage failed for " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Reads installed drivers through WMI, then looks for the first targeted system that has
        /// at least two configured driver entries installed at or above the required version. Sets
        /// _targetSystemInfo to that system for CheckBios. Returns false when no system qualifies
        /// or when _lstTargetedSystems is null, because the exception from the foreach is caught.
        /// </summary>
        public bool CheckDrivers()
        {
            bool result = false;
            try
            {
                // Query driver information from system
                if (lstInstalledDeviceDriver == null || lstInstalledDeviceDriver.Count <= 0)
                {
                    lstInstalledDeviceDriver = new List<DeviceDriver>();
                    // Each Win32_PnPSignedDriver row becomes one DeviceDriver with its name,
                    // version, manufacturer and hardware ID as text; a missing property gives
                    // null.
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_PnPSignedDriver"))
                    {
                        foreach (var mo in searcher.Get())
                        {
                            lstInstalledDeviceDriver.Add(new DeviceDriver()
                            {
                                DeviceName = mo["DeviceName"]?.ToString(),
                                Version = mo["DriverVersion"]?.ToString(),
                                Manufacturer = mo["Manufacturer"]?.ToString(),
                                HardwareId = mo["HardWareID"]?.ToString()
                            });
                        }
                    }
                }

                if (lstInstalledDeviceDriver.Count > 0)
                {
                    // Systems are tried in list order, and the first one that qualifies wins.
                    foreach (SystemInfo targetSystemInfo in _lstTargetedSystems)
                    {
                        DeviceDriverCollection drivers = null;
                        drivers = targetSystemInfo?.Drivers;
                        var count = 0;
                        if (drivers?.Drivers != null)
                        {
                            foreach (DeviceDriver driver in drivers.Drivers)
                            {
                                // Entries without a hardware ID add nothing to the match count.
                                if (!string.IsNullOrEmpty(driver.HardwareId))
                                {
                                    // One configured entry can list several alternative IDs
                                    // separated by commas. The entry counts once if any one of
                                    // them matches.
                                    List<string> hardWareIds = driver.HardwareId.Split(',').ToList();
                                    bool matchFlag = false;
                                    foreach (string hardwareId in hardWareIds)
                                    {
                                        try
                                        {
                                            string hardwareIdWithoutStar = string.Empty;
                                            DeviceDriver instDriver;
                                            // A '*' cuts the ID to the text before it. Example:
                                            // "PCI\VEN_1234*" becomes "PCI\VEN_1234". A leading
                                            // '*' leaves an empty prefix, which every installed ID
                                            // contains.
                                            if (hardwareId.Contains('*'))
                                            {
                                                int starLocationInTargetDriver = hardwareId.Trim().IndexOf('*');
                                                hardwareIdWithoutStar = hardwareId.Trim().Substring(0, starLocationInTargetDriver);
                                            }
                                            else
                                            {
                                                hardwareIdWithoutStar = hardwareId.Trim();
                                            }
                                            // Find returns only the first installed driver whose
                                            // hardware ID contains the prefix. Other installed
                                            // drivers with the same prefix are never compared for
                                            // version.
                                            instDriver = lstInstalledDeviceDriver.Find(x => !string.IsNullOrEmpty(x.HardwareId) && x.HardwareId.Contains(hardwareIdWithoutStar));
                                            if (instDriver != null)
                                            {
                                                Version reqVersion = null;
                                                Version currentVersion = null;
                                                var proceed = false;
                                                // A missing required version, or a missing installed
                                                // version, leaves proceed false. That alternative ID
                                                // then does not match, and nothing is logged for it.
                                                if (!string.IsNullOrEmpty(driver.Version))
                                                {
                                                    reqVersion = new Version(driver.Version.Trim());
                                                    proceed = true;
                                                }

                                                if (proceed && !string.IsNullOrEmpty(instDriver.Version))
                                                {
                                                    currentVersion = new Version(instDriver.Version);
                                                    proceed = true;
                                                }
                                                else
                                                {
                                                    proceed = false;
                                                }

                                                // System.Version compares each part as a number.
                                                // Example: installed "1.10.0" against required
                                                // "1.2.3" passes, because 10 > 2, whereas a plain
                                                // string comparison would fail. Malformed version
                                                // text throws and is caught below for this ID only.
                                                if (proceed && reqVersion != null && currentVersion != null && currentVersion >= reqVersion)
                                                {
                                                    matchFlag = true;
                                                    break;
                                                }
                                                else if (reqVersion != null && currentVersion != null)
                                                {
                                                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"AlexaAgent: Installed driver with HardwareId  {instDriver.HardwareId}, Current Version {currentVersion.ToString()}, Required Version {reqVersion.ToString()} is NOT supported");
                                                    _infoStack.Append($"AlexaAgent: Installed driver with HardwareId  {instDriver.HardwareId}, Current Version {currentVersion.ToString()}, Required Version {reqVersion.ToString()} is NOT supported");
                                                }
                                            }
                                            else
                                            {
                                                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"AlexaAgent: Driver with HardwareId {hardwareId} not installed in the system");
                                                _infoStack.Append($"AlexaAgent: Driver with HardwareId {hardwareId} not installed in the system");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogUtil.Logger.Log(LogUtil.Logger.Level.Error, $"AlexaAgent: Error occured while checking the driver in installed drivers collection for hardwareId {hardwareId}, error message: " + ex.Message);
                                            _infoStack.Append($"AlexaAgent: Error occured while checking the driver in installed drivers collection for hardwareId {hardwareId}");
                                        }
                                    }

                                    // Counts configured entries, not alternative IDs: the break
                                    // above stops after the first matching ID.
                                    if (matchFlag)
                                    {
                                        count++;
                                    }
                                }
                            }
                            // A system needs two or more matched entries. With fewer, the next
                            // system is tried.
                            if (count < 2)
                            {
                                continue;
                            }
                            else
                            {
                                _targetSystemInfo = targetSystemInfo;
                                result = true;
                                break;
                            }
                        }
                        else
                        {
                            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"AlexaAgent: Manifest file is not configured with Targeted Drivers!!");
                            _infoStack.Append("AlexaAgent: Manifest file is not configured with Targeted Drivers!!");
                        }
                    }

                }
                else
                {
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"AlexaAgent: CheckDrivers Installed dirvers count is 0!!");
                    _infoStack.Append("AlexaAgent: CheckDrivers Installed dirvers count is 0!!");
                }

            }
            catch (Exception ex)
            {
                result = false;
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error, $"AlexaAgent: CheckDrivers failed for {ex.Message}!!");
                _infoStack.Append($"AlexaAgent: CheckDrivers failed for {ex.Message}!!");
            }
            return result;
        }

        /// <summary>
        /// Like CheckDrivers, but compares one caller-supplied hardware ID and version instead of
        /// querying installed drivers. Sets _targetSystemInfo to a system that has a configured
        /// entry whose ID prefix occurs in hwid and whose required version is at most the given
        /// version. A single matching entry is enough here.
        /// </summary>
        public bool CheckSpecifyDrivers(string hwid, string version)
        {
            bool result = false;
            try
            {
                if (!string.IsNullOrEmpty(hwid))
                {
                    foreach (SystemInfo targetSystemInfo in _lstTargetedSystems)
                    {
                        DeviceDriverCollection drivers = null;
                        drivers = targetSystemInfo?.Drivers;
                        if (drivers?.Drivers != null)
                        {
                            foreach (DeviceDriver driver in drivers.Drivers)
                            {
                                try
                                {
                                    // A configured entry with a null HardwareId throws at this
                                    // point. The per-driver catch logs it and moves on to the next
                                    // entry.
                                    List<string> hardWareIds = driver.HardwareId.Split(',').ToList();
                                    foreach (string hardwareId in hardWareIds)
                                    {
                                        string hardwareIdWithoutStar = string.Empty;
                                        if (hardwareId.Contains('*'))
                                        {
                                            int starLocationInTargetDriver = hardwareId.Trim().IndexOf('*');
                                            hardwareIdWithoutStar = hardwareId.Trim().Substring(0, starLocationInTargetDriver);
                                        }
                                        else
                                        {
                                            hardwareIdWithoutStar = hardwareId.Trim();
                                        }

                                        // The direction is reversed from CheckDrivers: here the
                                        // supplied hwid must contain the configured prefix.
                                        if (hwid.Contains(hardwareIdWithoutStar))
                                        {
                                            Version reqVersion = null;
                                            Version currentVersion = null;
                                            var proceed = false;
                                            // Here the caller's version is the current version and
                                            // the configured version is the required one; the
                                            // configured version is not trimmed before parsing.
                                            if (!string.IsNullOrEmpty(version))
                                            {
                                                currentVersion = new Version(version.Trim());
                                                proceed = true;
                                            }

                                            if (proceed && !string.IsNullOrEmpty(driver.Version))
                                            {
                                                reqVersion = new Version(driver.Version);
                                                proceed = true;
                                            }
                                            else
                                            {
                                                proceed = false;
                                            }

                                            if (proceed && reqVersion != null && currentVersion != null && currentVersion >= reqVersion)
                                            {
                                                _targetSystemInfo = targetSystemInfo;
                                                result = true;
                                                // This break only leaves the loop over alternative
                                                // IDs. Scanning goes on over the remaining entries
                                                // and systems, so a later match replaces
                                                // _targetSystemInfo. result stays true once it has
                                                // been set.
                                                break;
                                            }
                                            else if (reqVersion != null && currentVersion != null)
                                            {
                                                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"AlexaAgent: Installed driver with HardwareId  {driver.HardwareId}, Current Version {currentVersion.ToString()}, Required Version {reqVersion.ToString()} is NOT supported");
                                                _infoStack.Append($"AlexaAgent: Installed driver with HardwareId  {driver.HardwareId}, Current Version {currentVersion.ToString()}, Required Version {reqVersion.ToString()} is NOT supported");
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogUtil.Logger.Log(LogUtil.Logger.Level.Error, $"AlexaAgent: Error occured while checking the driver in installed drivers collection for hardwareId {hwid}, error message: " + ex.Message);
                                    _infoStack.Append($"AlexaAgent: Error occured while checking the driver in installed drivers collection for hardwareId {hwid}");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error, $"AlexaAgent: Error occured while checking the driver in installed drivers collection for hardwareId {hwid}, error message: " + ex.Message);
                _infoStack.Append($"AlexaAgent: Error occured while checking the driver in installed drivers collection for hardwareId {hwid}");
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Compares the machine BIOS string, or an override, against the BiosNumber of the system
        /// chosen by a driver check. The machine string picks one of two layouts, depending on
        /// whether two digits parse at offset 5 or at offset 4. The target must contain the
        /// machine's build-ID prefix, and the machine's two-digit number must be at least the
        /// target's. Returns false without logging when no system has been chosen.
        /// </summary>
        public bool CheckBios(string inputBiosNumber = "")
        {
            bool result = false;
            if (_targetSystemInfo != null)
            {
                BIOSType machineBIOSType = BIOSType.None;
                try
                {
                    var localMachineBIOS = MachineInfoChecker.BiosVersion;
                    // A non-empty argument replaces the BIOS version read from the machine.
                    if (!string.IsNullOrEmpty(inputBiosNumber))
                    {
                        localMachineBIOS = inputBiosNumber;
                    }
                    if (!string.IsNullOrEmpty(localMachineBIOS))
                    {
                        string machineBuildID = string.Empty;
                        int buildVersionSTATIC = 0;
                        // Offset 5 is tried first. Example: "XYZ9T12A" trimmed gives "12" at
                        // offset 5, so the first layout applies. A trimmed string shorter than 7
                        // characters makes Substring throw, and the catch returns false.
                        if (int.TryParse(localMachineBIOS.Trim().Substring(5, 2), out buildVersionSTATIC))
                        {
                            machineBIOSType = BIOSType.ThinkpadX1;
                        }
                        else if (int.TryParse(localMachineBIOS.Trim().Substring(4, 2), out buildVersionSTATIC))
                        {
                            machineBIOSType = BIOSType.IdeapadYogaC930;
                        }
                        else
                        {
                            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"AlexaAgent: The system BIOS {localMachineBIOS} is not in the BIOS type list");
                            _infoStack.Append($"AlexaAgent: The system BIOS {localMachineBIOS} is not in the BIOS type list");
                            // This early return skips the "not in targeted list" log below, since
                            // a log message has already been written.
                            return result;
                        }

                        // The build ID is the first 3 characters for the offset-5 layout and the
                        // first 4 for the offset-4 layout. In the example, "XYZ9T12A" gives "XYZ".
                        machineBuildID = machineBIOSType == BIOSType.ThinkpadX1 ? localMachineBIOS.Trim().Substring(0, 3) : localMachineBIOS.Trim().Substring(0, 4);

                        bool tryReqBiosTag = false;
                        int reqBiosTag = 0;

                        switch (machineBIOSType)
                        {
                            case BIOSType.ThinkpadX1:
                                // The target's two digits are read at the same offset as the
                                // machine's, so both strings must share the layout the machine
                                // string selected.
                                tryReqBiosTag = int.TryParse(_targetSystemInfo.BiosNumber.Trim().Substring(5, 2), out reqBiosTag);
                                break;
                            case BIOSType.IdeapadYogaC930:
                                tryReqBiosTag = int.TryParse(_targetSystemInfo.BiosNumber.Trim().Substring(4, 2), out reqBiosTag);
                                break;
                            default:
                                break;
                        }
                        // Continuing the example: a target of "XYZ9T10A" contains "XYZ" and gives
                        // 10, and 12 >= 10, so the check passes.
                        if (_targetSystemInfo.BiosNumber.Contains(machineBuildID) && tryReqBiosTag && buildVersionSTATIC >= reqBiosTag)
                        {
                            result = true;
                        }
                    }
                    if (!result)
                    {
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"AlexaAgent: The system BIOS {localMachineBIOS} is not in the targetedBIOS list specified in PluginManifest.xml file");
                        _infoStack.Append($"AlexaAgent: The system BIOS {localMachineBIOS} is not in the targetedBIOS list specified in PluginManifest.xml file");
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Error, $"AlexaAgent: Error while comparing the BIOS version, error message: " + ex.Message);
                    _infoStack.Append($"AlexaAgent: Error while comparing the BIOS version");
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the notification and records the display, so the next CheckFrequency or ShouldRun
        /// sees the higher count and the new date. Returns an empty list when an exception occurs.
        /// </summary>
        public List<UsageReminder.Model.Notification> GetNotifications()
        {
            List<UsageReminder.Model.Notification> notifications = new List<UsageReminder.Model.Notification>();
            try
            {
                UsageReminder.Model.Notification notification = GetNotification();
                if (notification != null)
                {
                    // Example: a stored count of "2" becomes "3". A missing or unparseable count
                    // reads as 0 and is written back as "1".
                    int displayCount = GetDisplayCount();
                    displayCount = displayCount + 1;
                    alexaRegistryAgent.SetRegistryValues(Constants.AlexaRegistryKey, displayCount.ToString());
                    // Stored in the current culture's format; CheckFrequency and ShouldRun parse
                    // it back with DateTime.Parse.
                    alexaRegistryAgent.SetRegistryValues(Constants.AlexaLastToastedDate, DateTime.Now.ToString());
                    notifications.Add(notification);
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"AlexaAgent: Added toast message");
                    _infoStack.Append($"AlexaAgent: Added toast message");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error, $"AlexaAgent: Error while GetNotifications, error message: " + ex.Message);
                _infoStack.Append($"AlexaAgent: Error while GetNotifications");
            }

            return notifications;
        }

        /// <summary>
        /// Runs a second chain of checks from comma-separated settings: local-state folder,
        /// registry policy, frequency and day gap, locale, country, exact family name and minimum
        /// OS version. Each stage runs only if every earlier stage passed. Sets MachineName and
        /// SupportMachineIndex for later calls. There is no outer catch, so exceptions thrown
        /// outside the frequency block reach the caller.
        /// </summary>
        public bool ShouldRun()
        {
            bool result = false;
            // Without this folder every other check is skipped and false is returned.
            if (Directory.Exists(Constants.AppLocalState))
            {
                // Applies the same registry-policy test as CheckPolicy, but without its exception
                // handling.
                RegistryAgent rAgent = new RegistryAgent();
                var adRegistry = rAgent.GetADRegistry();
                if (adRegistry != null)
                {
                    var registryValues = adRegistry.GetValues(false);
                    if (registryValues == null || registryValues.Count() == 0)
                    {
                        result = true;
                    }
                }
                else
                {
                    result = true;
                }

                if (result)
                {
                    // The frequency and gap rules match CheckFrequency, with the same outcomes for
                    // a missing count, a missing date or a bad gap setting.
                    string frequency = AddinSettingsAgent.GetSettings(Constants.AlexaMessageFrequency);
                    if (!string.IsNullOrEmpty(frequency))
                    {
                        try
                        {
                            int messageFrequency = int.Parse(frequency);
                            string registryValue = alexaRegistryAgent.GetRegistryValue(Constants.AlexaRegistryKey);
                            if (!string.IsNullOrEmpty(registryValue))
                            {
                                if (int.Parse(registryValue) < messageFrequency)
                                {
                                    result = true;
                                }
                                else
                                {
                                    result = false;
                                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "Alexa Notification: The Alexa message cannot be toasted becuase the message frequency " + frequency + " has already been reached");
                                    _infoStack.Append("The Alexa message cannot be toasted becuase the message frequency " + frequency + " has already been reached");
                                }
                            }

                            var lastUsedDate = alexaRegistryAgent.GetRegistryValue(Constants.AlexaLastToastedDate);
                            if (!string.IsNullOrEmpty(lastUsedDate))
                            {
                                DateTime lastToastedDate = DateTime.Parse(lastUsedDate);
                                DateTime now = DateTime.Now;
                                var messageGapDaysStr = AddinSettingsAgent.GetSettings(Constants.AlexaToastMessageGapInDays);
                                int messageGapDays = 0;
                                if (!string.IsNullOrEmpty(messageGapDaysStr) && int.TryParse(messageGapDaysStr, out messageGapDays))
                                {
                                    var difference = now - lastToastedDate;
                                    if (difference.Days < messageGapDays)
                                    {
                                        result = false;
                                        LogUtil.Logger.Log(LogUtil.Logger.Level.Info, string.Format("Alexa Notification: Alexa Toast cannot be shown becuase the gap between subsequent messages is not met the configured value ({0}). The last message shown date is {1}", messageGapDays, lastToastedDate.ToString()));
                                        _infoStack.Append(string.Format("Alexa Toast cannot be shown becuase the gap between subsequent messages is not met the configured value ({0}). The last message shown date is {1}", messageGapDays, lastToastedDate.ToString()));
                                    }
                                }
                                else
                                {
                                    result = false;
                                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "Alexa Notification: The Settings Key " + Constants.AlexaToastMessageGapInDays + " is not configured properly in Manifest file");
                                    _infoStack.Append("The Settings Key " + Constants.AlexaToastMessageGapInDays + " is not configured properly in Manifest file");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            result = false;
                            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "Alexa Notification: Error parsing message frequency " + frequency + ", exception message:" + ex.Message);
                            _infoStack.Append("Error parsing message frequency " + frequency);
                        }
                    }
                    else
                    {
                        result = false;
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Info, string.Format("Alexa Notification: The message frequency is defined as null or empty, therefore the message is not toasted"));
                        _infoStack.Append(string.Format("The message frequency is defined as null or empty, therefore the message is not toasted"));
                    }
                }
                if (result)
                {
                    string locale = MachineInfoChecker.Locale;
                    if (!string.IsNullOrEmpty(locale))
                    {
                        var localMachineLocale = locale.ToLowerInvariant();
                        //read the targeted languages data from manifest file
                        var targetedLanguages = AddinSettingsAgent.GetSettings(Constants.AlexaTargetedLanguages)?.Split(',').ToList();
                        targetedLanguages = targetedLanguages.Select(x => x.Trim()).ToList();

                        if (targetedLanguages != null && targetedLanguages.Count() > 0)
                        {
                            // Only the machine locale is compared here; this method has no
                            // override argument.
                            if (targetedLanguages.Contains(localMachineLocale, StringComparer.OrdinalIgnoreCase))
                            {
                                result = true;
                            }
                            else
                            {
                                result = false;
                                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "Alexa Notification: The locale " + localMachineLocale + " in machineInformation.xml doesn't match with manifest");
                                _infoStack.Append("The locale " + localMachineLocale + " in machineInformation.xml doesn't match with manifest");
                            }
                        }
                        else
                        {
                            result = false;
                            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, string.Format("AlexaAgent: The supported languages are not defined in the manifest"));
                            _infoStack.Append(string.Format("The supported languages are not defined in the manifest"));
                        }

                        if (result)
                        {
                            var localMachineCountry = MachineInfoChecker.CountryCode?.ToLowerInvariant();

                            // read the targeted countries data from manifest file
                            var targetedCountries = AddinSettingsAgent.GetSettings(Constants.AlexaTargetedCountries)?.Split(',').ToList();
                            targetedCountries = targetedCountries.Select(x => x.Trim()).ToList();

                            if (targetedCountries != null && targetedCountries.Count() > 0)
                            {
                                // An empty machine country fails even when countries are
                                // configured.
                                if (!string.IsNullOrEmpty(localMachineCountry) && targetedCountries.Contains(localMachineCountry, StringComparer.OrdinalIgnoreCase))
                                {
                                    result = true;
                                }
                                else
                                {
                                    result = false;
                                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "Alexa Notification: The country " + localMachineCountry + " in machineInformation.xml doesn't match with manifest");
                                    _infoStack.Append("The country " + localMachineCountry + " in machineInformation.xml doesn't match with manifest");
                                }
                            }
                            else
                            {
                                result = false;
                                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, string.Format("AlexaAgent: The supported countries are not defined in the manifest"));
                                _infoStack.Append(string.Format("The supported countries are not defined in the manifest"));
                            }
                        }

                        if (result)
                        {
                            // Normalizes the family name the same way as CheckFamilyName: lower
                            // case with every non-alphanumeric character removed.
                            string nameInXml = Regex.Replace(MachineInfoChecker.Family.ToLowerInvariant(), "[^a-z0-9]", "", RegexOptions.IgnoreCase);
                            MachineName = nameInXml;

                            // read the targeted systems family names from manifest file
                            List<string> targetedSystems = AddinSettingsAgent.GetSettings(Constants.AlexaTargetedSystems)?.Split(',').ToList();
                            // Setting entries are only lower-cased and stripped of spaces, so an
                            // entry must already be free of punctuation to match. Example: "Model
                            // 15-Z" becomes "model15-z", which does not equal "model15z".
                            targetedSystems = targetedSystems.Select(x => x.ToLowerInvariant().Replace(" ", "")).ToList();
                            if (targetedSystems != null && targetedSystems.Count() > 0)
                            {
                                // Unlike CheckFamilyName, this is an exact (case-insensitive)
                                // match, not a substring test.
                                result = targetedSystems.Contains(nameInXml, StringComparer.OrdinalIgnoreCase);
                                if (!result)
                                {
                                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "AlexaAgent: " + nameInXml + " is not the targeted system.");
                                    _infoStack.Append("AlexaAgent: " + nameInXml + " is not the targeted system.");
                                }
                                else
                                {
                                    // The position of the match lets CheckWhetherBIOSSupported
                                    // pick the BIOS entry with the same index.
                                    SupportMachineIndex = targetedSystems.IndexOf(nameInXml);
                                }
                            }
                            else
                            {
                                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "AlexaAgent: Targeted systems for Alexa toast messages are not defined!");
                                _infoStack.Append(string.Format("AlexaAgent: Targeted systems for Alexa toast messages are not defined!"));
                                result = false;
                            }
                        }

                        // A missing setting or a missing machine version blocks the display.
                        if (result)
                        {
                            // Get OS version
                            string machineOSVersion = MachineInfoChecker.OsVersion;
                            // targeted OS Version
                            var targetedOSVersion = AddinSettingsAgent.GetSettings(Constants.AlexaSupportedOSVersion);
                            if (!string.IsNullOrEmpty(targetedOSVersion))
                            {
                                if (!string.IsNullOrEmpty(machineOSVersion))
                                {
                                    // Both strings must parse as System.Version, and the
                                    // comparison is numeric per part. Example: machine
                                    // "10.0.19045" against target "10.0.17763" passes.
                                    Version machineOSVer = new Version(machineOSVersion);
                                    Version targOSVersion = new Version(targetedOSVersion);

                                    if (machineOSVer < targOSVersion)
                                    {
                                        result = false;
                                        LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "AlexaAgent: The Machine OS Version " + machineOSVersion + " is less then targeted OS Version " + targetedOSVersion);
                                        _infoStack.Append("AlexaAgent: The Machine OS Version " + machineOSVersion + " is less then targeted OS Version " + targetedOSVersion);
                                    }
                                }
                                else
                                {
                                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "AlexaAgent: OS Version is not defined in MachineInformation xml file!");
                                    _infoStack.Append(string.Format("AlexaAgent: OS Version is not defined in MachineInformation xml file!"));
                                    result = false;
                                }
                            }
                            else
                            {
                                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "AlexaAgent: Targeted OS Version is not defined in the Plugin Manifest file!");
                                _infoStack.Append(string.Format("AlexaAgent: Targeted OS Version is not defined in the Plugin Manifest file!"));
                                result = false;
                            }
                        }
                    }
                }
            }
            else
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "AlexaAgent: LocalState folder is not found, i.e., Companion is not installed");
                _infoStack.Append(string.Format("AlexaAgent: LocalState folder is not found, i.e., Companion is not installed"));
            }

            return result;
        }
        
        /// <summary>
        /// Checks the machine BIOS against the comma-separated targeted-BIOS setting. When
        /// ShouldRun has set a usable SupportMachineIndex, only the entry at that position is
        /// compared. Otherwise, any entry containing the machine's build ID whose two-digit number
        /// is at most the machine's is accepted. Layout detection and offsets are the same as in
        /// CheckBios.
        /// </summary>
        public bool CheckWhetherBIOSSupported()
        {
            bool result = false;
            BIOSType machineBIOSType = BIOSType.None;
            try
            {
                var localMachineBIOS = MachineInfoChecker.BiosVersion;
                if (!string.IsNullOrEmpty(localMachineBIOS))
                {
                    var targetedBIOS = AddinSettingsAgent.GetSettings(Constants.AlexaTargetedBIOS);
                    if (!string.IsNullOrEmpty(targetedBIOS))
                    {
                        // Entries are not trimmed here, but each is trimmed before its digits are
                        // read.
                        List<string> lstTargetedBIOS = targetedBIOS.Split(',').ToList();
                        if (lstTargetedBIOS.Count() > 0)
                        {
                            string machineBuildID = string.Empty;
                            int buildVersionSTATIC = 0;
                            // Example: "XYZ9T12A" parses "12" at offset 5, giving build ID "XYZ".
                            // Strings too short for these offsets throw, and the catch returns
                            // false.
                            if (int.TryParse(localMachineBIOS.Trim().Substring(5, 2), out buildVersionSTATIC))
                            {
                                machineBIOSType = BIOSType.ThinkpadX1;
                            }
                            else if (int.TryParse(localMachineBIOS.Trim().Substring(4, 2), out buildVersionSTATIC))
                            {
                                machineBIOSType = BIOSType.IdeapadYogaC930;
                            }
                            else
                            {
                                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "AlexaAgent: The system BIOS " + localMachineBIOS + " is not in the BIOS type list");
                                _infoStack.Append("AlexaAgent: The system BIOS " + localMachineBIOS + " is not in the BIOS type list");
                                return result;
                            }

                            machineBuildID = machineBIOSType == BIOSType.ThinkpadX1 ? localMachineBIOS.Trim().Substring(0, 3) : localMachineBIOS.Trim().Substring(0, 4);

                            bool tryReqBiosTag = false;
                            int reqBiosTag = 0;
                            // The index path applies only if ShouldRun matched the family and the
                            // BIOS list is long enough to hold that position.
                            if (SupportMachineIndex >= 0 && lstTargetedBIOS.Count() > SupportMachineIndex)
                            {
                                string targetBios = lstTargetedBIOS[SupportMachineIndex];
                                switch (machineBIOSType)
                                {
                                    case BIOSType.ThinkpadX1:
                                        tryReqBiosTag = int.TryParse(targetBios.Trim().Substring(5, 2), out reqBiosTag);
                                        break;
                                    case BIOSType.IdeapadYogaC930:
                                        tryReqBiosTag = int.TryParse(targetBios.Trim().Substring(4, 2), out reqBiosTag);
                                        break;
                                    default:
                                        break;
                                }
                                // Same rule as CheckBios: the entry must contain the build ID, its
                                // digits must parse, and the machine number must be at least the
                                // entry's.
                                if (targetBios.Contains(machineBuildID) && tryReqBiosTag && buildVersionSTATIC >= reqBiosTag)
                                {
                                    result = true;
                                }
                            }
                            else
                            {
                                // Fallback when no usable index exists: every entry containing the
                                // build ID is a candidate, and the first acceptable one wins.
                                IEnumerable<string> results = lstTargetedBIOS.Where(x => x.Contains(machineBuildID));
                                if (results != null && results.Count() > 0)
                                {
                                    foreach (var biosStr in results)
                                    {
                                        switch (machineBIOSType)
                                        {
                                            case BIOSType.ThinkpadX1:
                                                tryReqBiosTag = int.TryParse(biosStr.Trim().Substring(5, 2), out reqBiosTag);
                                                break;
                                            case BIOSType.IdeapadYogaC930:
                                                tryReqBiosTag = int.TryParse(biosStr.Trim().Substring(4, 2), out reqBiosTag);
                                                break;
                                            default:
                                                break;
                                        }
                                        // Example: with machine number 12, candidates giving 14
                                        // and then 10 fail on the first and pass on the second.
                                        if (tryReqBiosTag && buildVersionSTATIC >= reqBiosTag)
                                        {
                                            result = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"The targed BIOS BuildID's are not matched");
                                    _infoStack.Append($"The targed BIOS BuildID's are not matched");
                                }
                            }
                        }
                        if (!result)
                        {
                            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "AlexaAgent: The system BIOS " + localMachineBIOS + " is not in the targetedBIOS list specified in PluginManifest.xml file");
                            _infoStack.Append("AlexaAgent: The system BIOS " + localMachineBIOS + " is not in the targetedBIOS list specified in PluginManifest.xml file");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error, "AlexaAgent: Error while comparing the BIOS version, error message: " + ex.Message);
                _infoStack.Append(string.Format("AlexaAgent: Error while comparing the BIOS version"));
            }
            return result;
        }

        /// <summary>
        /// Queries installed drivers again and reads one driver list from the JSON drivers setting
        /// instead of per-system lists. It counts entries that apply to MachineName and are
        /// installed at or above the required version. With two or more matches it records a
        /// display and returns one notification. Exceptions are rethrown rather than turned into an
        /// empty result.
        /// </summary>
        public List<UsageReminder.Model.Notification> CheckDriversAndReturnNotifications()
        {
            int count = 0;
            List<UsageReminder.Model.Notification> notifications = new List<UsageReminder.Model.Notification>();
            // Replacing the cache forces a fresh WMI query, unlike CheckDrivers, which reuses
            // earlier results.
            lstInstalledDeviceDriver = new List<DeviceDriver>();
            try
            {
                // Query driver information 
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_PnPSignedDriver"))
                {
                    foreach (var mo in searcher.Get())
                    {
                        lstInstalledDeviceDriver.Add(new DeviceDriver()
                        {
                            DeviceName = mo["DeviceName"]?.ToString(),
                            Version = mo["DriverVersion"]?.ToString(),
                            Manufacturer = mo["Manufacturer"]?.ToString(),
                            HardwareId = mo["HardWareID"]?.ToString()
                        });
                    }
                }

                if (lstInstalledDeviceDriver.Count > 0)
                {
                    // A null result, whether from a missing setting or a failed deserialization,
                    // goes to the "not configured" branch below.
                    DeviceDriverCollection drivers = ReadTargetDriversFromManaifest();
                    if (drivers?.Drivers != null)
                    {
                        foreach (DeviceDriver driver in drivers.Drivers)
                        {
                            List<string> supportMachines = null;
                            if (!string.IsNullOrWhiteSpace(driver.SupportMachineList))
                            {
                                // The support list is lower-cased and stripped of spaces only, and
                                // it is then compared exactly with MachineName.
                                supportMachines = driver.SupportMachineList.ToLowerInvariant().Replace(" ", "").Split(',').ToList();
                            }
                            //proceed to check further if either machine name isn't provided or provided and matched with the one in manifest
                            if (string.IsNullOrWhiteSpace(this.MachineName) || supportMachines == null || supportMachines.Contains(this.MachineName))
                            {
                                if (!string.IsNullOrEmpty(driver.HardwareId))
                                {
                                    List<string> hardWareIds = driver.HardwareId.Split(',').ToList();
                                    bool matchFlag = false;
                                    foreach (string hardwareId in hardWareIds)
                                    {
                                        try
                                        {
                                            string hardwareIdWithoutStar = string.Empty;
                                            DeviceDriver instDriver;
                                            if (hardwareId.Contains('*'))
                                            {
                                                int starLocationInTargetDriver = hardwareId.Trim().IndexOf('*');
                                                hardwareIdWithoutStar = hardwareId.Trim().Substring(0, starLocationInTargetDriver);
                                            }
                                            else
                                            {
                                                hardwareIdWithoutStar = hardwareId.Trim();
                                            }
                                            // Matching and version rules are the same as in
                                            // CheckDrivers: prefix before '*', substring search,
                                            // first installed hit only, numeric Version
                                            // comparison.
                                            instDriver = lstInstalledDeviceDriver.Find(x => !string.IsNullOrEmpty(x.HardwareId) && x.HardwareId.Contains(hardwareIdWithoutStar));
                                            if (instDriver != null)
                                            {
                                                Version reqVersion = null;
                                                Version currentVersion = null;
                                                var proceed = false;
                                                if (!string.IsNullOrEmpty(driver.Version))
                                                {
                                                    reqVersion = new Version(driver.Version.Trim());
                                                    proceed = true;
                                                }

                                                if (proceed && !string.IsNullOrEmpty(instDriver.Version))
                                                {
                                                    currentVersion = new Version(instDriver.Version);
                                                    proceed = true;
                                                }
                                                else
                                                {
                                                    proceed = false;
                                                }

                                                if (proceed && reqVersion != null && currentVersion != null && currentVersion >= reqVersion)
                                                {
                                                    matchFlag = true;
                                                    break;
                                                }
                                                else if (reqVersion != null && currentVersion != null)
                                                {
                                                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"AlexaAgent: Installed driver with HardwareId  {instDriver.HardwareId}, Current Version {currentVersion.ToString()}, Required Version {reqVersion.ToString()} is NOT supported");
                                                    _infoStack.Append($"AlexaAgent: Installed driver with HardwareId  {instDriver.HardwareId}, Current Version {currentVersion.ToString()}, Required Version {reqVersion.ToString()} is NOT supported");
                                                }
                                            }
                                            else
                                            {
                                                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"AlexaAgent: Driver with HardwareId {hardwareId} not installed in the system");
                                                _infoStack.Append($"AlexaAgent: Driver with HardwareId {hardwareId} not installed in the system");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogUtil.Logger.Log(LogUtil.Logger.Level.Error, $"AlexaAgent: Error occured while checking the driver in installed drivers collection for hardwareId {hardwareId}, error message: " + ex.Message);
                                            _infoStack.Append($"AlexaAgent: Error occured while checking the driver in installed drivers collection for hardwareId {hardwareId}");
                                        }
                                    }

                                    // Counts each entry at most once, however many of its
                                    // alternative IDs match.
                                    if (matchFlag)
                                    {
                                        count++;
                                    }
                                }

                            }
                        }
                    }
                    else
                    {
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"AlexaAgent: Manifest file is not configured with Targeted Drivers!!");
                        _infoStack.Append("AlexaAgent: Manifest file is not configured with Targeted Drivers!!");
                    }
                }

                // The threshold of two matched entries is the same as in CheckDrivers.
                if (count >= 2)
                {
                    //Add notifications
                    UsageReminder.Model.Notification notification = GetNotification();
                    if (notification != null)
                    {
                        //select current display count and increment with 1 and store it in registry
                        int displayCount = GetDisplayCount();
                        displayCount = displayCount + 1;
                        alexaRegistryAgent.SetRegistryValues(Constants.AlexaRegistryKey, displayCount.ToString());
                        alexaRegistryAgent.SetRegistryValues(Constants.AlexaLastToastedDate, DateTime.Now.ToString());
                        notifications.Add(notification);
                        LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"AlexaAgent: Added toast message");
                        _infoStack.Append($"AlexaAgent: Added toast message");
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrowing here means callers receive WMI, settings and registry failures
                // instead of an empty list.
                throw ex;
            }
            return notifications;
        }

        public UsageReminder.Model.Notification GetNotification()
        {
            string country = MachineInfoChecker.CountryCode;
            string notificationGuid = Constants.AlexaMessageGuid;
            // A country code of "gb" selects the second message ID; any other country uses the
            // default ID.
            notificationGuid = country.ToLowerInvariant().Equals("gb", StringComparison.OrdinalIgnoreCase) ? Constants.AlexaMessageGuid_GB : Constants.AlexaMessageGuid;

            UsageReminder.Model.Notification notification = new UsageReminder.Model.Notification()
            {
                Id = notificationGuid
            };
            return notification;
        }

        /// <summary>
        /// Deserializes the drivers setting as JSON. Returns null when the setting is empty or
        /// cannot be deserialized, and logs both cases.
        /// </summary>
        private DeviceDriverCollection ReadTargetDriversFromManaifest()
        {
            DeviceDriverCollection targetDrivers = null;
            try
            {
                string tDriversStr = AddinSettingsAgent.GetSettings(Constants.AlexaTargedDrivers);
                if (!string.IsNullOrEmpty(tDriversStr))
                {
                    targetDrivers = JSONSerializer.DeSerialize<DeviceDriverCollection>(tDriversStr);
                }
                else
                {
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"AlexaAgent: Drivers are not configured in Manifest file!");
                    _infoStack.Append("AlexaAgent: Drivers are not configured in Manifest file!");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error, $"ReadTargetDriversFromManaifest: Error occured while deserializing DeviceDriverCollection, error message: " + ex.Message);
                _infoStack.Append("ReadTargetDriversFromManaifest: Error occured while deserializing DeviceDriverCollection");
            }
            return targetDrivers;
        }

        /// <summary>
        /// Deserializes the targeted-systems setting as JSON for CheckFamilyName. Returns null when
        /// the setting is empty or cannot be deserialized, and logs both cases.
        /// </summary>
        private SystemCollection ReadTargetSytemsFromManifest()
        {
            SystemCollection targetSytems = null;
            try
            {
                string tDriversStr = AddinSettingsAgent.GetSettings(Constants.AlexaTargetedSystems);
                if (!string.IsNullOrEmpty(tDriversStr))
                {
                    targetSytems = JSONSerializer.DeSerialize<SystemCollection>(tDriversStr);
                }
                else
                {
                    LogUtil.Logger.Log(LogUtil.Logger.Level.Info, $"AlexaAgent: Systems are not configured in Manifest file!");
                    _infoStack.Append("AlexaAgent: Systems are not configured in Manifest file!");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error, $"ReadTargetSytemsFromManifest: Error occured while deserializing targetSystemCollection, error message: " + ex.Message);
                _infoStack.Append("ReadTargetSytemsFromManifest: Error occured while deserializing targetSystemCollection");
            }
            return targetSytems;
        }
        
        /// <summary>
        /// Reads the stored display count. Returns 0 when the value is missing, and also when
        /// Convert.ToInt32 throws on non-numeric text.
        /// </summary>
        public int GetDisplayCount()
        {
            int displayCount = 0;
            try
            {
                
                string displayCountStr = alexaRegistryAgent.GetRegistryValue(Constants.AlexaRegistryKey);
                if (!string.IsNullOrEmpty(displayCountStr))
                {
                    displayCount = Convert.ToInt32(displayCountStr);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error, $"Warranty Information : Exception caught while getting DisplayCount read time, error message: " + ex.Message);
                _infoStack.Append(string.Format("Exception caught while getting DisplayCount read time", ex));
            }
            return displayCount;
        }

        /// <summary>
        /// Records which offset produced a two-digit number in the BIOS string: offset 5 or offset
        /// 4. The choice sets both the build-ID length and the offset used on target entries. None
        /// means neither offset parsed.
        /// </summary>
        enum BIOSType
        {
            None,
            ThinkpadX1,
            IdeapadYogaC930
        }
    }
}
