using System;
using System.Globalization;
using System.Threading;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.CoreAddin.ContractHandlers.OOBEContract
{
    /// <summary>
    /// Counts the quiet period after the first start on this machine (the end of OOBE): the start time is kept in
    /// the addin's settings the first time it counts; while the period lasts, notices are held back, and when it
    /// ends PostOOBEQuietPeriodEndEvent is fired once.
    /// </summary>
    public static class OOBETimeCountAgent
    {
        internal const string StartTimeKey = "OOBEStartTime";
        private const string EndFiredKey = "OOBEQuietPeriodEndFired";
        private static readonly TimeSpan QuietPeriod = TimeSpan.FromDays(3);
        private static Timer _timer;

        public static void StartCounting()
        {
            try
            {
                var remaining = QuietPeriod - (DateTime.UtcNow - GetStartTime());
                if (AddinSetting.CurrentUser.Read(EndFiredKey) == null)
                {
                    _timer = new Timer(_ => FireEnd(), null, remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
                }
            }
            catch (Exception e)
            {
                Logger.Error("OOBETimeCountAgent: " + e.Message);
            }
        }

        public static bool IsQuietPeriod()
        {
            return DateTime.UtcNow - GetStartTime() < QuietPeriod;
        }

        private static DateTime GetStartTime()
        {
            var stored = AddinSetting.CurrentUser.Read(StartTimeKey);
            if (DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var start))
            {
                return start;
            }

            start = DateTime.UtcNow;
            AddinSetting.CurrentUser.Write(StartTimeKey, start.ToString("o", CultureInfo.InvariantCulture));
            return start;
        }

        private static void FireEnd()
        {
            Logger.Info("OOBE quiet period has ended.");
            if (EventHelper.FireCustomEvent(new Event { Name = "PostOOBEQuietPeriodEndEvent" }) == 0)
            {
                AddinSetting.CurrentUser.Write(EndFiredKey, "1");
            }
        }
    }
}
