/*
 * Works out how many whole days have passed since the companion app last ran. It uses a last-run
 * date read from the app state file and a last-launch date kept in the registry.
 * GetDaysSinceLastAppLaunch returns the smaller of the available day counts. When the registry
 * launch date is empty, it seeds it from the app state date or, if there is no app state file,
 * from the current time. On any exception it logs the message and returns what it had computed so
 * far. WhetherFirstTimeLaunched reports whether the first-launch registry value exists, which the
 * first method writes once an app state file has been read.
 */
using Evritra.Modern.Utilities.Services;
using UsageReminder.Model;
using System;
using System.Globalization;
using System.IO;
using Evritra.VantageService.Utilities.LogUtil;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace UsageReminder.Services
{
    public class AppStateFileAgent
    {
        private readonly InformationStack _infoStack;

        public AppStateFileAgent(InformationStack infoStack) => _infoStack = infoStack;

        public int GetDaysSinceLastAppLaunch()
        {
            // Stays 0 when no usable date exists, when the registry has only just been seeded with
            // the current time, and when an exception is thrown before a count is set.
            int days = 0;
            AppState appState = null;
            try
            {
                RegistryAgent registryAgent = new RegistryAgent();
                string lastLaunchDate = registryAgent.GetRegistryValue(Constants.RegistryLastAppLaunchDate);

                if (File.Exists(Constants.AppState))
                {
                    appState = Serializer.Deserialize<AppState>(File.ReadAllText(Constants.AppState));
                }

                if (appState != null)
                {
                    // An app state file without DateOfLastRun leaves days at 0 and neither reads
                    // nor seeds the registry date, though the first-launch flag below is still
                    // written.
                    if (appState.DateOfLastRun != null)
                    {
                        int appStateDays = GetDays(appState.DateOfLastRun);

                        if (string.IsNullOrEmpty(lastLaunchDate))
                        {
                            // The registry date is seeded with the app state date the first time it
                            // is seen empty, so later calls compare against this seed as well as the
                            // app state date.
                            registryAgent.SetRegistryValues(Constants.RegistryLastAppLaunchDate, appState.DateOfLastRun);
                            days = appStateDays;
                        }
                        else
                        {
                            int registryDays = GetDays(lastLaunchDate);
                            // The smaller count belongs to the more recent date, e.g. app state 10
                            // days back and registry 3 days back gives 3.
                            if (appStateDays > registryDays) // application was last launched on registry
                            {
                                days = registryDays;
                            }
                            else                         // application was last launched on appstate
                            {
                                days = appStateDays;
                            }
                        }
                    }
                    if (string.IsNullOrEmpty(registryAgent.GetRegistryValue(Constants.IsFirstTimeLaunched)))
                    {
                        registryAgent.SetRegistryValues(Constants.IsFirstTimeLaunched, "true");
                    }
                }
                else if (!string.IsNullOrEmpty(lastLaunchDate))
                {
                    days = GetDays(lastLaunchDate);
                }
                else
                {
                    // Seeding with the current time makes the next call count days from this run.
                    registryAgent.SetRegistryValues(Constants.RegistryLastAppLaunchDate, DateTime.Now.ToString(Constants.DateTimeFormat));
                }

                LogUtil.Logger.Log(LogUtil.Logger.Level.Always, $"Recommended Notifications : The last lauch date of companion app is calculated successfully");
                this._infoStack.Append("The last lauch date of companion app is calculated successfully");
            }
            catch (Exception e)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error, e.Message);
            }
            return days;
        }

        /// <summary>
        /// The string must match Constants.DateTimeFormat exactly; a failed parse leaves date at
        /// default(DateTime), so the count runs from year 1. Floor keeps whole days, e.g. 2.9 days
        /// gives 2.
        /// </summary>
        private static int GetDays(string dateOfLastRun)
        {
            DateTime.TryParseExact(dateOfLastRun, Constants.DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date);
            return Convert.ToInt32(Math.Floor((DateTime.Now - date).TotalDays));
        }

        /// <summary>
        /// Only presence is tested, so any non-empty value, not just "true", returns true.
        /// </summary>
        public bool WhetherFirstTimeLaunched()
        {
            RegistryAgent registryAgent = new RegistryAgent();
            if (!string.IsNullOrEmpty(registryAgent.GetRegistryValue(Constants.IsFirstTimeLaunched)))
            {
                return true;
            }
            return false;
        }
    }
}
