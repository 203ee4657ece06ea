/*
 * Reads device information from a local device-info service over RPC and exposes pieces of it.
 * Every public member goes through GetMachineInformation, which returns the cached MachineInfo
 * after the first successful call. A failed or null result is not cached, so the next access
 * retries the RPC. The string properties return an empty string when the info or the section they
 * read is missing. IsFirstRunMachineTimeValid checks how long ago the OS first ran.
 * GetLegacyMachineInfo copies the same data into the older MachineInformation shape, converting
 * brand, enclosure and first-run date from strings.
 */
namespace UsageReminder.Utilities
{
    using System;
    using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
    using Evritra.VantageService.DeviceInfo.Contract;
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.Contract;
    using Evritra.VantageService.Utilities.LogUtil;

    /// <summary>
    /// MachineInfo Class
    /// </summary>
    public static class MachineInfoChecker
    {
        /// <summary>
        /// Shared cache for every member; set only by GetMachineInformation and never cleared, so
        /// later device changes are not picked up.
        /// </summary>
        private static MachineInfo machineInfo = null;

        /// <summary>
        /// CountryCode Of Machine
        /// </summary>
        public static string CountryCode
        {
            get
            {
                string countryCode = "";
                MachineInfo info = GetMachineInformation();
                if (info != null && info.Os != null)
                {
                    // The empty default covers only a missing info or Os section; if the service
                    // left Geo itself null, null is returned. The other properties follow the same
                    // rule.
                    countryCode = info.Os.Geo;
                }
                return countryCode;
            }
        }

        /// <summary>
        /// Locale
        /// </summary>
        public static string Locale
        {
            get
            {
                string locale = "";
                MachineInfo info = GetMachineInformation();
                if (info != null && info.Os != null)
                {
                    locale = info.Os.Locale;
                }
                return locale;
            }
        }

        /// <summary>
        /// BIOS version
        /// </summary>
        public static string BiosVersion
        {
            get
            {
                string biosversion = "";
                MachineInfo info = GetMachineInformation();
                if (info != null && info.Bios != null)
                {
                    biosversion = info.Bios.BiosVersion;
                }
                return biosversion;
            }
        }

        /// <summary>
        /// Family
        /// </summary>
        public static string Family
        {
            get
            {
                string family = "";
                MachineInfo info = GetMachineInformation();
                if (info != null && info.Bios != null)
                {
                    family = info.Bios.Family;
                }
                return family;
            }
        }

        /// <summary>
        /// OSversion
        /// </summary>
        public static string OsVersion
        {
            get
            {
                string osVersion = "";
                MachineInfo info = GetMachineInformation();
                if (info != null && info.Os != null)
                {
                    osVersion = info.Os.Version;
                }
                return osVersion;
            }
        }

        /// <summary>
        /// IsFirstRunMachineTimeValid.
        /// </summary>
        /// <returns><c>true</c> if the first run time is more than 24 hours ago.</returns>
        public static bool IsFirstRunMachineTimeValid()
        {
            bool retResult = false;

            try
            {
                var machineInfo = GetMachineInformation();

                if (machineInfo != null)
                {
                    // If Os or FirstRunDate is null, DateTime.Parse throws below. That, or any
                    // unparsable text, lands in the catch, so the method returns false.
                    string firstRunTime = machineInfo.Os?.FirstRunDate;

                    // get span between first run time and now
                    var spanTime = (DateTime.Now - DateTime.Parse(firstRunTime)).TotalHours;

                    // if the span time is larger then 24hs we think the time is valid
                    if (spanTime > 24)
                    {
                        // The check is strictly more than 24 hours: a first run 30 hours ago
                        // passes, exactly 24 does not. The stored text is parsed with the current
                        // culture.
                        Logger.Log(Logger.Level.Info, "Time is larger then 24hs to first run time");
                        retResult = true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.Level.Error, "IsFirstRunMachineTimeValid exception: " + e.Message);
            }

            Logger.Log(Logger.Level.Info, "IsFristRunMachineTimeValid result: " + retResult.ToString());

            return retResult;
        }

        /// <summary>
        /// Convert to MachineInformation for Legacy Usage
        /// </summary>
        /// <returns>MachineInformation</returns>
        public static MachineInformation GetLegacyMachineInfo()
        {
            // Always returns an object; when device info is unavailable, every field keeps its
            // default.
            MachineInformation machineInfo = new MachineInformation();

            var info = MachineInfoChecker.GetMachineInformation();
            if (info != null)
            {
                // Bios
                machineInfo.BiosVersion = info.Bios?.BiosVersion;
                machineInfo.BiosDate = info.Bios?.BiosDate;
                machineInfo.ECVersion = info.Bios?.EcVersion;
                // Brand and enclosure go through Enum.TryParse ignoring case, so a member name or
                // a numeric string is accepted. Anything else, including an empty value, logs an
                // error and yields the enum's zero value.
                machineInfo.Brand = ConvertToLegacyBrandType(info.Bios?.Brand);
                machineInfo.CountryCode = info.Os?.Geo;

                machineInfo.Enclosure = ConvertToLegacyEnclosureType(info.Bios?.EnclosureType);
                machineInfo.Family = info.Bios?.Family;
                // Missing or unparsable text becomes DateTimeOffset.MinValue instead of throwing.
                machineInfo.FirstRunDate = ParseToDateTimeOffset(info.Os?.FirstRunDate);

                machineInfo.Locale = info.Os?.Locale;
                machineInfo.MTM = info.Bios?.Mtm;
                machineInfo.MT = info.Bios?.Mt;
                machineInfo.Manufacturer = info.Bios?.Manufacturer;

                machineInfo.OperatingSystemBitness = info.Os?.Bitness;
                machineInfo.OperatingSystemVerion = info.Os?.Version;
                machineInfo.OSName = info.Os?.Name;
                machineInfo.OS = info.Os?.Sku;

                machineInfo.CPUAddressWidth = info.Cpu?.AddressWidth;

                machineInfo.SerialNumber = info.Bios?.SerialNumber;
                machineInfo.SKU = info.Bios?.Sku;
                machineInfo.SubBrand = info.Bios?.SubBrand;
            }
            return machineInfo;
        }

        private static BrandType ConvertToLegacyBrandType(string brand)
        {
            BrandType ret = 0;

            if (!string.IsNullOrEmpty(brand))
            {
                if (!BrandType.TryParse(brand, true, out ret))
                {
                    Logger.Error("ConvertToLegacyBrandType failed, source is " + brand);
                }
            }
            else
            {
                Logger.Error("ConvertToLegacyBrandType failed for empty source.");
            }

            return ret;
        }

        private static EnclosureType ConvertToLegacyEnclosureType(string source)
        {
            EnclosureType ret = 0;

            if (!string.IsNullOrEmpty(source))
            {
                if (!EnclosureType.TryParse(source, true, out ret))
                {
                    Logger.Error("ConvertToLegacyEnclosureType failed, source is " + source);
                }
            }
            else
            {
                Logger.Error("ConvertToLegacyEnclosureType failed for empty source.");
            }

            return ret;
        }

        /// <summary>
        /// On failure TryParse sets ret to its default, so the result is DateTimeOffset.MinValue
        /// whenever source is null or not a date.
        /// </summary>
        private static DateTimeOffset ParseToDateTimeOffset(string source)
        {
            DateTimeOffset ret = DateTimeOffset.MinValue;

            if (!DateTimeOffset.TryParse(source, out ret))
            {
                Logger.Error("ParseToDateTimeOffset failed, source is " + source);
            }
            return ret;
        }

        /// <summary>
        /// GetMachineInformation
        /// </summary>
        /// <returns>MachineInfo</returns>
        private static MachineInfo GetMachineInformation()
        {
            // Once set, the cached object is returned without contacting the service again.
            if (machineInfo != null)
            {
                return machineInfo;
            }

            try
            {
                // Builds a Get-DeviceInfo command for the VantageService.DeviceInfo contract with
                // no payload, and sends it as JSON through the RPC client.
                var client = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                var request = new Request()
                {
                    Contract = "VantageService.DeviceInfo",
                    Command = "Get-DeviceInfo",
                    Payload = null
                };
                var responseString = client.MakeRequest(request.ToJson(), null, null);
                // The whole raw response is written to the info log.
                Logger.Log(Logger.Level.Info, "VantageService.DeviceInfo Get-DeviceInfo response: " + responseString);
                var response = Response.FromJson(responseString);
                // The response envelope's Payload holds the device-info JSON. A failure anywhere
                // in this block is logged and leaves the cache null, so this call returns null and
                // the next one tries again.
                machineInfo = MachineInfo.FromJson(response.Payload);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Level.Error, "VantageService.DeviceInfo Get-DeviceInfo exception: " + ex.Message);
            }
            return machineInfo;
        }
    }
}
