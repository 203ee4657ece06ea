/*
 * Works out once per process whether the Vantage edition is Consumer or Commercial and exposes it
 * as a string. A registry value under HKLM wins when it parses. Otherwise the current user's
 * installed packages are checked, Consumer first, and Consumer is also the fallback.
 */
using System;
using System.Linq;
using System.Security.Principal;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.RegistryUtil;
using Windows.Management.Deployment;

namespace WidgetShared.Utilities
{
    public class SegmentAgent
    {
        private const string COMPANION_PACKAGE_FAMILY_NAME = @"E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string COMMERCIAL_WIDGET_PACKAGE_FAMILY_NAME = @"E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        private const string TARGET_REG_PATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\CompanionApp";
        /// <summary>
        /// Computed once when the singleton is constructed, so later registry or package changes
        /// are not seen.
        /// </summary>
        public string Segment { get; } = GetVantageType().ToString();

		private SegmentAgent()
        {
        }

        private static readonly Lazy<SegmentAgent> Instance = new Lazy<SegmentAgent>(() => new SegmentAgent());

        public static SegmentAgent GetInstance()
        {
            return Instance.Value;
        }

        private static VantageType GetVantageType()
        {
            // VantageManager.TryParse accepts only the exact strings "Consumer" or "Commercial".
            // Any other value, including null, falls through to the package checks.
            if (VantageManager.TryParse(new RegistryHelper().QueryValue(TARGET_REG_PATH, "VantageType", true), out VantageType type))
            {
                return type;
            }

            if (IsUWPAppInstalled(COMPANION_PACKAGE_FAMILY_NAME))
            {
                return VantageType.Consumer;
            }

            if (IsUWPAppInstalled(COMMERCIAL_WIDGET_PACKAGE_FAMILY_NAME))
            {
                return VantageType.Commercial;
            }

            return VantageType.Consumer;
        }

        private static bool IsUWPAppInstalled(string packageFamilyName)
        {
            try
            {
                // Any exception from the package query counts as not installed.
                return new PackageManager().FindPackagesForUser(WindowsIdentity.GetCurrent().User?.Value, packageFamilyName).Any();
            }
            catch
            {
                return false;
            }
        }
    }

}
