using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using GarneVel.ConfigService.ConfigService.Entity;

namespace GarneVel.ConfigService.ConfigService.Algorithm
{
    /// <summary>
    /// Sets the device tags the cloud config defines: a tag is on (value "1") where its filter holds on this
    /// machine's data and removed where it does not. Done at most once per refresh span unless forced.
    /// </summary>
    public static class FeatureTagHelper
    {
        private const string LastRefreshValue = "FeatureTagsRefreshTime";

        private const string ServiceKey = @"HKLM\SOFTWARE\Evritra\VantageService";

        /// <summary>
        /// True when the tags were computed again (the filter data should then be refreshed).
        /// </summary>
        public static bool RefreshFeatureTag(Dictionary<string, string> featureTags, TimeSpan refreshSpan, bool force)
        {
            var last = Device.Registry.QueryValue(ServiceKey, LastRefreshValue) ;
            if (!force && DateTime.TryParse(last, out var lastTime) && DateTime.UtcNow - lastTime < refreshSpan)
            {
                return false;
            }

            var data = new DefaultFilterDataDict();
            foreach (var tag in featureTags ?? new Dictionary<string, string>())
            {
                if (new FilterAbleComponent { Filter = tag.Value }.Applicable(data))
                {
                    Device.Registry.WriteValue(TagInformation.TagLocation, tag.Key, "1");
                }
                else
                {
                    Device.Registry.DeleteValue(TagInformation.TagLocation, tag.Key);
                }
            }

            Device.Registry.WriteValue(ServiceKey, LastRefreshValue, DateTime.UtcNow.ToString("o"));
            return true;
        }
    }
}
