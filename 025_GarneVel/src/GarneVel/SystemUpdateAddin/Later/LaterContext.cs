/*
 * Keeps a process-wide count of how often the user chose Later. The count is loaded from a
 * registry value under HKLM on first access and written back through RegistryHelper after every
 * change.
 */
using System;

using Evritra.VantageService.UtilitiesExtensions.RegionCollection;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace GarneVel.SystemUpdateAddin.Later
{
    public class LaterContext
    {
        /// <summary>
        /// Lazy&lt;T&gt; runs the private constructor once, on the first Instance call. That run is
        /// also what assigns the static registryHelper used by the reset and increment methods.
        /// </summary>
        private static readonly Lazy<LaterContext> instance = new Lazy<LaterContext>(() => { return new LaterContext(); });

        private static RegistryHelper registryHelper;

        private const string HKLM_DEFER_PATH   = @"HKLM\SOFTWARE\Evritra\SystemUpdateAddin\Defer";
        private const string HKLM_CLICKED_LATER_COUNT = "ClickedLaterCount";

        public static LaterContext Instance()
        {
            return instance.Value;
        }

        public int ClickedLaterCount { get; private set; }

        LaterContext()
        {
            registryHelper = new RegistryHelper();

            string val = registryHelper.QueryValue(HKLM_DEFER_PATH, HKLM_CLICKED_LATER_COUNT);

            int count;
            // A missing, empty or non-numeric value starts the count at 0.
            if ((!string.IsNullOrEmpty(val)) && Int32.TryParse(val, out count))
            {
                ClickedLaterCount = count;
            }
            else
            {
                ClickedLaterCount = 0;
            }
        }

        public void ResetClickedLaterCount()
        {
            ClickedLaterCount = 0;
            registryHelper.WriteValue(HKLM_DEFER_PATH, HKLM_CLICKED_LATER_COUNT, ClickedLaterCount);
        }

        public void IncClickedLaterCount()
        {
            ClickedLaterCount += 1;
            registryHelper.WriteValue(HKLM_DEFER_PATH, HKLM_CLICKED_LATER_COUNT, ClickedLaterCount);
        }
    }
}
