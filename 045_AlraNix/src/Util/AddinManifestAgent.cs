/*
 * Reads two comma-separated lists of event names from the add-in's cloud settings once, when the
 * single shared Instance is built, and exposes them as string arrays. Both arrays start empty and
 * are replaced only when the matching setting exists and is not blank, so readers never get null.
 * RegisterEventHelper reads these lists when it registers and unregisters custom events.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using System;
using System.Runtime.InteropServices;

namespace AlraNix.Util
{
    public class AddinManifestAgent
    {
        public string[] CustomerEventList { get; private set; }
        public string[] NoDelayCustomerEventList { get; private set; }

        /// <summary>
        /// Created by the static initializer, so Initialize runs once for the type, and later
        /// changes to the cloud settings are not picked up.
        /// </summary>
        public static AddinManifestAgent Instance { get; } = new AddinManifestAgent();

        private AddinManifestAgent()
        {
            CustomerEventList = Array.Empty<string>();
            NoDelayCustomerEventList = Array.Empty<string>();
            Initialize();
        }

        private void Initialize()
        {
            try
            {
                if (AddinEnvironment.CloudSettings == null)
                {
                    AddinEnvironment.Setup("AlraNix");
                }

                // Setup can still leave CloudSettings null; returning here keeps both lists empty.
                if (AddinEnvironment.CloudSettings == null)
                {
                    return;
                }

                if (AddinEnvironment.CloudSettings.ContainsKey("CustomerEventList"))
                {
                    var value = AddinEnvironment.CloudSettings["CustomerEventList"];
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        // Split does no trimming, so "A, B" yields "A" and " B" with a leading
                        // space, and "A,,B" yields an empty middle name.
                        CustomerEventList = value.Split(',');
                    }

                    LogUtil.Logger.Info("CustomerEventList: " + value);
                }
                else
                {
                    LogUtil.Logger.Info("AddinManifestAgent: CustomerEventList not found in AddinManifest.");
                }

                if (AddinEnvironment.CloudSettings.ContainsKey("NoDelayCustomerEventList"))
                {
                    var value = AddinEnvironment.CloudSettings["NoDelayCustomerEventList"];

                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        NoDelayCustomerEventList = value.Split(',');
                    }

                    LogUtil.Logger.Info("NoDelayCustomerEventList: " + value);
                }
                else
                {
                    LogUtil.Logger.Info("AddinManifestAgent: NoDelayCustomerEventList not found in AddinManifest.");
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged. A list filled before the exception keeps its value, so
                // CustomerEventList can be set while NoDelayCustomerEventList stays empty.
                LogUtil.Logger.Warn("AddinManifestAgent: Get Setting In AddinManifest failed for exception: " + ex.Message);
            }
        }
    }
}
