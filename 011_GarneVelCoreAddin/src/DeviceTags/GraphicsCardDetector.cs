/*
 * Reports whether any Win32_VideoController entry has an AdapterDACType that does not contain
 * "Internal", and counts that as a discrete card. Controllers without a DAC type are skipped, and
 * the first match ends the search. Any failure in the WMI query is logged and gives false.
 */
using System;
using System.Management;
using Evritra.VantageService.Utilities;

namespace GarneVel.CoreAddin.DeviceTags
{
    public static class GraphicsCardDetector
    {
        public static bool HasDiscreteGraphicsCard()
        {
            var hasDiscreteGraphicsCard = false;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController"))
                {
                    foreach (var managementBaseObject in searcher.Get())
                    {
                        using (var managementObject = (ManagementObject)managementBaseObject)
                        {
                            try
                            {
                                var adapterDacType = managementObject["AdapterDACType"]?.ToString() ?? string.Empty;
                                // A missing or empty value counts as neither kind, so if every
                                // controller lacks the property the result is false.
                                if (string.IsNullOrEmpty(adapterDacType)) continue;

                                // Contains is case-sensitive and ordinal, so only the exact text
                                // "Internal" marks an adapter as integrated.
                                if (!adapterDacType.Contains("Internal"))
                                {
                                    hasDiscreteGraphicsCard = true;
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Failures are caught per controller, so one unreadable entry does
                                // not stop the others from being checked.
                                LogUtil.Logger.Warn($"Exception while get single Graphics Card information: {ex.Message}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while get Graphics Card information: {ex.Message}");
                hasDiscreteGraphicsCard = false;
            }

            return hasDiscreteGraphicsCard;
        }
    }
}
