using System;
using System.Threading.Tasks;

namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    /// <summary>
    /// The machine's position (360/360 until a fix arrives) and sunrise/sunset for a day at a position
    /// (the standard solar-position computation, zenith 90.833°), in local time.
    /// </summary>
    public sealed class SunTimes
    {
        public static SunTimes Instance { get; } = new SunTimes();

        public double MLatitude { get; private set; } = 360;
        public double MLongitude { get; private set; } = 360;

        /// <summary>
        /// Starts the location fix (the framework's location service, found at run time so that a runtime without it
        /// still loads this addin); MLatitude/MLongitude change when it arrives, and stay 360 without one.
        /// </summary>
        public void GetLatitude()
        {
            Task.Run(() =>
            {
                try
                {
                    var type = Type.GetType("System.Device.Location.GeoCoordinateWatcher, System.Device, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
                    if (type == null)
                    {
                        LogUtil.Logger.Info("SunTimes: no location service");
                        return;
                    }
                    using (dynamic watcher = Activator.CreateInstance(type))
                    {
                        if (watcher.TryStart(false, TimeSpan.FromSeconds(20)) && !watcher.Position.Location.IsUnknown)
                        {
                            MLatitude = watcher.Position.Location.Latitude;
                            MLongitude = watcher.Position.Location.Longitude;
                        }
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error("SunTimes GetLatitude: " + e.Message);
                }
            });
        }

        /// <summary>
        /// Sunrise and sunset of date's day at lat/lon. isSunrise/isSunset become true when the sun does not
        /// rise (or set) that day (polar night or day); the times are then left unchanged.
        /// </summary>
        public bool CalculateSunRiseSetTimes(double lat, double lon, DateTime date, ref DateTime riseTime, ref DateTime setTime,
            ref bool isSunrise, ref bool isSunset)
        {
            isSunrise = !Event(lat, lon, date, true, ref riseTime);
            isSunset = !Event(lat, lon, date, false, ref setTime);
            return !isSunrise && !isSunset;
        }

        private static bool Event(double lat, double lon, DateTime date, bool rising, ref DateTime result)
        {
            const double rad = Math.PI / 180;
            double lngHour = lon / 15;
            double t = date.DayOfYear + ((rising ? 6 : 18) - lngHour) / 24;
            double m = 0.9856 * t - 3.289;
            double l = Normalize(m + 1.916 * Math.Sin(m * rad) + 0.020 * Math.Sin(2 * m * rad) + 282.634, 360);
            double ra = Normalize(Math.Atan(0.91764 * Math.Tan(l * rad)) / rad, 360);
            ra = (ra + Math.Floor(l / 90) * 90 - Math.Floor(ra / 90) * 90) / 15;
            double sinDec = 0.39782 * Math.Sin(l * rad);
            double cosDec = Math.Cos(Math.Asin(sinDec));
            double cosH = (Math.Cos(90.833 * rad) - sinDec * Math.Sin(lat * rad)) / (cosDec * Math.Cos(lat * rad));
            if (cosH > 1 || cosH < -1)
            {
                return false;
            }
            double h = (rising ? 360 - Math.Acos(cosH) / rad : Math.Acos(cosH) / rad) / 15;
            double ut = Normalize(h + ra - 0.06571 * t - 6.622 - lngHour, 24);
            result = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, DateTimeKind.Utc).AddHours(ut).ToLocalTime();
            return true;
        }

        private static double Normalize(double value, double range)
        {
            value %= range;
            return value < 0 ? value + range : value;
        }
    }
}
