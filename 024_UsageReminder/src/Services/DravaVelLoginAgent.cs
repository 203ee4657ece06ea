/*
 * Decides whether to show a reminder to sign in to DravaVel, and records the notification time in
 * the registry when the reminder is built. ShouldRun applies a chain of gates in order: the
 * machine first-run time, the Vantage log folder, internet access, a machine-wide policy value
 * under HKLM, the feature flag in the DravaVel user settings XML, and finally a login-state check.
 * That last check consults SSO and both reads and writes registry values. GetNotifications builds
 * the notification and stamps the notified date, which the login-state check compares against on
 * later runs to space reminders at least seven days apart.
 */
using Evritra.Account.SSO;
using Evritra.Account.SSO.Response;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using UsageReminder.Model;
using UsageReminder.Strings;
using UsageReminder.Utilities;
using static Evritra.VantageService.Utilities.LogUtil.Logger;

namespace UsageReminder.Services
{
    public class DravaVelLoginAgent
    {
        private readonly InformationStack _infoStack;
        /// <summary>
        /// Settings files larger than this many bytes are not read, and IsDravaVelEnabled then
        /// reports the feature as disabled.
        /// </summary>
        private readonly long DravaVelSettingsFileSizeByteLimit = 1000L;

        public DravaVelLoginAgent(InformationStack infoStack)
        {
            _infoStack = infoStack;
            StringLoader.SetCulture();
        }

        internal void UpdateRegistry(string dravaVelNotificationDate)
        {
            DravaVelLoginRegistryAgent regAgent = new DravaVelLoginRegistryAgent();
            // Stores the current local time, formatted with Constants.DateTimeFormat, under the
            // given value name; later reads parse it back with Convert.ToDateTime.
            regAgent.SetRegistryValues(dravaVelNotificationDate, DateTime.Now.ToString(Constants.DateTimeFormat));
        }

        /// <summary>
        /// Vantage will generate this logs folder when Vantage first launched.
        /// If client didn't launch Vantage, we will NOT show the message.
        /// </summary>
        private bool IsVantageFirstLaunched()
        {
            if (Directory.Exists(Constants.VantageLogFolder))
            {
                Log(Level.INFO, "Vantage have already launched.");
                return true;
            }

            return false;
        }

        internal Notification GetNotifications()
        {
            var notification = new Notification();

            var now = DateTime.Now;
            var regAgent = new DravaVelLoginRegistryAgent();

            Log(Level.INFO, "Add DravaVel Login Message.");
            notification.Id = Constants.DravaVelLoginMessageID;
            // Records the current time under DravaVelNotifiedDate, which is the value
            // IsSettingEnabled measures its seven-day wait from on later checks.
            UpdateRegistry(Constants.DravaVelNotifiedDate);

            return notification;
        }

        /// <summary>
        /// Reads one value from the machine-wide subkey Constants.EvritraADRegistrySubKey; returns
        /// null when the subkey or value is absent or when opening it throws, and closes the key
        /// whenever it was opened.
        /// </summary>
        private object GetADKeyValue(string settingName)
        {
            object keyValue = null;
            RegistryKey key = null;

            try
            {
                key = Registry.LocalMachine.OpenSubKey(Constants.EvritraADRegistrySubKey);
                if (key != null)
                {
                    keyValue = key.GetValue(settingName);
                }
            }
            catch (Exception ex)
            {
                Log(Level.INFO, "Unable to detect if AD disabled messenger via HKLM. " + ex.Message);
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }

            return keyValue;
        }

        /// <summary>
        /// Uses a stored login state value to tell a fresh sign-out from a long-standing one, and
        /// rewrites that state on every path that gets past the registry reads.
        /// </summary>
        private bool IsSettingEnabled()
        {
            var shouldShow = false;
            try
            {
                var regAgent = new DravaVelLoginRegistryAgent();
                regAgent.GetRegistry();
                // A stored token means the user is signed in, so the state value becomes "1" and
                // no reminder is shown.
                if (CheckTokenExist(Constants.GarneVelAppID))
                {
                    regAgent.SetRegistryValues(Constants.DravaVelLoginValue, "1");
                    shouldShow = false;
                    Log(Level.INFO, "DravaVel is login, will not show the DravaVel login message.");
                }
                else
                {
                    Log(Level.INFO, "DravaVel is logout, check the value");
                    var valueInRegistry = regAgent.GetRegistryValue(Constants.DravaVelLoginValue);
                    // No state value yet means this is the first check while signed out, so the
                    // reminder shows once and "0" is stored.
                    if (string.IsNullOrEmpty(valueInRegistry))
                    {
                        shouldShow = true;
                        regAgent.SetRegistryValues(Constants.DravaVelLoginValue, "0");
                        Log(Level.INFO, "Never login DravaVel and it's the first time check it, show the message.");
                    }
                    else
                    {
                        // A "1" means the user was signed in at the previous check and has since
                        // signed out, so the reminder shows right away; a non-numeric value throws
                        // here and the catch logs it.
                        if (Convert.ToInt32(valueInRegistry) == 1)
                        {
                            shouldShow = true;
                            Log(Level.INFO, "DravaVel logout, and it is the first day to check it, show meesage.");
                        }
                        else
                        {
                            Log(Level.INFO, "DravaVel logout, check the notifiy date.");
                            var notifyDateInRegistry = regAgent.GetRegistryValue(Constants.DravaVelNotifiedDate);
                            // Days are counted between calendar dates, ignoring the time of day:
                            // notified on the 3rd at 23:00 and checked on the 10th at 01:00 gives
                            // 7, which shows the reminder, while the 9th gives 6, which does not.
                            var days = (DateTime.Now.Date - Convert.ToDateTime(notifyDateInRegistry).Date).Days;
                            if (!string.IsNullOrEmpty(notifyDateInRegistry) && days >= 7)
                            {
                                shouldShow = true;
                            }
                            else
                            {
                                shouldShow = false;
                                Log(Level.INFO, "DravaVel logout, but will not show it this time by the regular.");
                            }
                        }

                        // Within this class "1" is written only when a token is found, so
                        // resetting to "0" here means the next check sees a long-standing sign-out
                        // unless a sign-in is detected first.
                        regAgent.SetRegistryValues(Constants.DravaVelLoginValue, "0");
                    }
                }
            }
            catch(Exception ex)
            {
                // Exceptions are logged and whatever value shouldShow held at that point is
                // returned.
                Log(Level.ERROR, "Get DravaVel Login registry value fail, exception " + ex.Message);
            }

            return shouldShow;
        }

        /// <summary>
        /// The parameter is not used. The policy value name is always DravaVelFeatureID. Only an
        /// explicit "0" disables the reminder; a missing or other value allows it.
        /// </summary>
        private bool IsADPoliceEnabled(string settingsKey)
        {
            object adCheckValue = GetADKeyValue(Constants.DravaVelFeatureID);
            if (adCheckValue != null && adCheckValue.ToString().Equals("0"))
            {
                Log(Level.INFO, "DravaVel AD police is disable.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each gate runs only if all earlier ones passed, and the first failing gate logs why.
        /// IsSettingEnabled comes last because it writes the login state to the registry, so that
        /// state changes only when every other condition already allows the reminder.
        /// </summary>
        internal bool ShouldRun()
        {
            var shouldShow = false;
            shouldShow = MachineInfoChecker.IsFirstRunMachineTimeValid();
            if (shouldShow)
            {
                if(!IsVantageFirstLaunched())
                {
                    shouldShow = false;
                    Log(Level.INFO, "The user has never launched Vantage, will not show the DravaVel login message.");
                }
                else
                {
                    shouldShow = true;
                }

            }

            if (shouldShow)
            {
                if (!InternetChecker.IsInternetConnected())
                {
                    shouldShow = false;
                    Log(Level.INFO, "The internet is not connected, will not show the DravaVel login message.");
                }
                else
                {
                    shouldShow = true;
                }
            }

            if (shouldShow)
            {
                if (!IsADPoliceEnabled(Constants.DravaVelFeatureID))
                {
                    shouldShow = false;
                    Log(Level.INFO, "DravaVel AD police is disable, will not show the DravaVel login message.");
                }
                else
                {
                    shouldShow = true;
                }
            }

            if (shouldShow)
            {
                if(!IsDravaVelEnabled())
                {
                    shouldShow = false;
                    Log(Level.INFO, "DravaVel is disable, will not show the DravaVel login message.");
                }
                else
                {
                    shouldShow = true;
                }
            }

            if (shouldShow)
            {
                shouldShow = IsSettingEnabled();
            }

            return shouldShow;
        }

        private bool IsDravaVelEnabled()
        {
            var isEnabled = false;
            string isDravaVelEnabled = "";
            try
            {
                // The settings file is read from the companion package's LocalState folder under
                // the current user's local application data.
                var appFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Packages\E046963F.EvritraCompanion_k1h2ywk1493x8\LocalState\DravaVel_User_Settings.xml");
                var fileInfo = new FileInfo(appFilePath);
                // A missing file, or one longer than DravaVelSettingsFileSizeByteLimit bytes,
                // returns false before any content is read.
                if (!fileInfo.Exists || fileInfo.Length > DravaVelSettingsFileSizeByteLimit)
                {
                    Log(Level.ERROR, "Failed to read DravaVel_User_Settings file.");
                    return isEnabled;
                }

                var xmlFile = File.ReadAllText(appFilePath);
                if (!string.IsNullOrEmpty(xmlFile))
                {
                    // DTDs are rejected and no resolver is set, so the parser does not load
                    // external entities or documents.
                    var xmlReaderSetting = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null,
                        CheckCharacters = false,
                        IgnoreWhitespace = true
                    };

                    using (var xmlReader = XmlReader.Create(new StringReader(xmlFile), xmlReaderSetting))
                    {
                        xmlReader.MoveToContent();
                        var AppSetElement = XElement.Load(xmlReader);
                        // Only a direct child of the root element named IsDravaVelFeatureEnabled
                        // is read; a missing or empty element leaves the result empty.
                        var dravaVelLoginSettingElem = AppSetElement.Element("IsDravaVelFeatureEnabled")?.Value;
                        if (!string.IsNullOrEmpty(dravaVelLoginSettingElem))
                        {
                            isDravaVelEnabled = dravaVelLoginSettingElem;
                            Log(Level.INFO, "DravaVel feature enable: " + isDravaVelEnabled);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "DravaVelLoginAgent.IsDravaVelEnabled exception: " + ex.Message);
            }

            // The comparison ignores case, so "True" and "TRUE" enable the feature; empty text,
            // any other text, or a caught exception gives false.
            isEnabled = isDravaVelEnabled.ToLowerInvariant().Equals("true") ? true : false;
            return isEnabled;
        }

        

        /// <summary>
        /// Asks the SSO library whether a token is stored for appID; returns true only for a
        /// successful response that reports a token, and false on a failure status, a null response
        /// or an exception.
        /// </summary>
        public bool CheckTokenExist(string appID)
        {
            var tokenExist = false;
            try
            {
                Log(Level.INFO, "AppID:" + appID + " Enter CheckTokenExist");

                var dravaVelSSO = new DravaVelSSO(appID);

                var checkTokenResponse = dravaVelSSO.TokenExists();

                if (checkTokenResponse != null && checkTokenResponse.success)
                {
                    tokenExist = checkTokenResponse.tokenExists;
                }
                else if (checkTokenResponse != null)
                {
                    Log(Level.INFO, "SSO TokenExists fail, status is " + checkTokenResponse.status.ToString());
                }
                else
                {
                    Log(Level.INFO, "SSO TokenExists fail, response is null");
                }
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "AppID:" + appID + " Failed to call CheckTokenExist, " + ex.Message.ToString());
            }
            return tokenExist;
        }
    }
}
