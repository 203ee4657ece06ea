/*
 * Records, per client, when it was last launched and last updated, as strings in the local-machine
 * add-in settings. Keys are the client id followed by "_LastLaunchTime" or "_LastUpdateTime".
 * Values use a sortable format with the UTC offset. Writes return the store's result or false on
 * an exception, and reads return `DateTime.MinValue` when the value is missing or cannot be
 * parsed. `UpdateScheduler` uses both times to decide whether an update is due.
 */
using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public class TimeSettings
    {
        private const string LastLaunchTime = "LastLaunchTime";
        private const string LastUpdateTime = "LastUpdateTime";
        /// <summary>
        /// "zzz" writes the offset as, for example, "+08:00", so the stored text records its own
        /// time zone.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-ddTHH:mm:sszzz";


        public static bool UpdateLastLaunchTime(string clientId, DateTime launchTime)
        {
            try
            {
                return AddinSetting.LocalMachine.Write($"{clientId}_{LastLaunchTime}", launchTime.ToString(TimeFormat));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while SaveLaunchTime. ErrMsg: " + e.Message);
            }

            return false;
        }

        public static bool UpdateLastUpdateTime(string clientId, DateTime updateTime)
        {
            try
            {
                return AddinSetting.LocalMachine.Write($"{clientId}_{LastUpdateTime}", updateTime.ToString(TimeFormat));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while SaveUpdateTime. ErrMsg: " + e.Message);
            }

            return false;
        }

        public static DateTime ReadLastLaunchTime(string clientId)
        {
            try
            {
                // `DateTime.Parse` honors the stored offset and converts the value to local time,
                // so comparisons with `DateTime.Now` stay consistent.
                return DateTime.Parse(AddinSetting.LocalMachine.Read($"{clientId}_{LastLaunchTime}"));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while SaveLaunchTime. ErrMsg: " + e.Message);
            }

            // `MinValue` means never recorded, so a 60-day age check against it always counts as
            // due.
            return DateTime.MinValue;
        }

        public static DateTime ReadLastUpdateTime(string clientId)
        {
            try
            {
                return DateTime.Parse(AddinSetting.LocalMachine.Read($"{clientId}_{LastUpdateTime}"));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while SaveUpdateTime. ErrMsg: " + e.Message);
            }

            // Same fallback as the launch time; a client with no recorded update is always due
            // under the 60-day rule.
            return DateTime.MinValue;
        }
    }
}
