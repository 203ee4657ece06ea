/*
 * Maps the running app's identifier, read from AppConfiguration.Instance.AppId, to one of three
 * brand entries in a static table. Brand and product-name questions are then answered from that
 * match. Each lookup uses exact, case-sensitive equality on AppId and yields null when nothing
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities;

namespace GarneVel.Utilities
{
    public class AppIdentify
    {
        public const string ConsumerBrand = "Consumer";
        public const string CommercialBrand = "Commercial";
        public const string BaiYingBrand = "Baiying";
        public const string BaiYingAppId = "ElbeVo"; //  This is the old aumid value for back-compatibility

        /// <summary>
        /// FirstOrDefault searches this table in order, so if two entries shared an AppId only the
        /// first would be returned. The list is mutable, so entries added or removed at runtime
        /// affect every later lookup.
        /// </summary>
        public static readonly List<VantageApp> VantageApps = new List<VantageApp>
        {
            new VantageApp() {Brand = ConsumerBrand, AppId = "E046963F.EvritraCompanion_k1h2ywk1493x8", AppName = "GarneVel" },
            new VantageApp() {Brand = CommercialBrand, AppId = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8", AppName = "Evritra Commercial Vantage" },
            new VantageApp() {Brand = BaiYingBrand, AppId = BaiYingAppId, AppName = "联想百应" }
        };

        public class VantageApp
        {
            public string Brand { get; set; }
            public string AppId { get; set; }
            public string AppName { get; set; }
        }
        /// <summary>
        /// Returns false both when no entry matches the configured AppId and when the lookup
        /// throws; the exception is logged, not propagated.
        /// </summary>
        public static bool IsCommercialVantage()
        {
            try
            {
                var currentApp = GetCurrentVantageApp();
                return currentApp?.Brand == CommercialBrand;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while IsCommercialVantage. ErrMsg: {ex.Message}");
            }

            return false;
        }
        /// <summary>
        /// Yields null when the configured AppId matches no entry. Unlike IsCommercialVantage,
        /// exceptions from the lookup are not caught here.
        /// </summary>
        public static string GetProductName()
        {
            var app = GetCurrentVantageApp();
            return app?.AppName;
        }

        /// <summary>
        /// Null, empty or whitespace ids return null without searching the table.
        /// </summary>
        public static VantageApp GetAppByAppId(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return null;
            }

            return VantageApps.FirstOrDefault(x =>
                x.AppId == appId);
        }
        public static VantageApp GetCurrentVantageApp()
        {
            // AppConfiguration.Instance.AppId is read again for each entry tested. An id equal to
            // the second entry's AppId yields the entry whose Brand is CommercialBrand.
            return VantageApps.FirstOrDefault(x=> 
            x.AppId == AppConfiguration.Instance.AppId);
        }
    }
}
